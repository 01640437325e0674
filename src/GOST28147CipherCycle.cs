/*
 * Implements the 64-bit block transform that the mode classes build on: a Feistel network in which
 * each round adds a key word to one 32-bit half modulo 2^32, maps the sum byte by byte through
 * four lookup tables and XORs the result into the other half. The constructor takes the tables
 * from the parameters, and Init copies the eight key words that every round reads. Encrypt runs 32
 * rounds with the key words k0 to k7 three times and then k7 to k0, or stops after 16 rounds when
 * macMode is set, as the MAC class uses it. Decrypt runs that schedule backwards and undoes
 * Encrypt's full path.
 */
namespace Garrevik.Security.Core
{
    /// <summary>
    /// Реализация циклов алгоритма ГОСТ 28147-89
    /// </summary>
    class GOST28147CipherCycle
    {

        /// <summary>
        /// Key words copied by Init and read directly by each round; they change only when Init is
        /// called again.
        /// </summary>
        private uint k0;
        private uint k1;
        private uint k2;
        private uint k3;
        private uint k4;
        private uint k5;
        private uint k6;
        private uint k7;


        /// <summary>
        /// Each lookup maps one byte of the round sum to a 32-bit word, and the four words are
        /// merged with OR, so each table may set only the bits the other three leave clear.
        /// </summary>
        private uint[] sbox0;
        private uint[] sbox1;
        private uint[] sbox2;
        private uint[] sbox3;

        public GOST28147CipherCycle(GOST28147CipherParams param)
        {
            // The arrays are kept by reference, not copied, and each is indexed 0 to 255, so each
            // needs at least 256 entries.
            uint[][] isb = param.InternalSBox;
            sbox0 = isb[0];
            sbox1 = isb[1];
            sbox2 = isb[2];
            sbox3 = isb[3];
        }

        /// <summary>
        /// Инициализация ключа алгоритма
        /// </summary>
        /// <param name="key">Ключ, представленный как 8 32-битных слов, т.е. {n0, n1, n2, n3, n4, n5, n6, n7} (0 &lt;= ni &lt; 2^32)</param>
        public void Init(uint[] key)
        {
            // Reads key[0] to key[7]; a shorter array throws IndexOutOfRangeException, and words
            // past the eighth are ignored.
            k0 = key[0];
            k1 = key[1];
            k2 = key[2];
            k3 = key[3];
            k4 = key[4];
            k5 = key[5];
            k6 = key[6];
            k7 = key[7];
        }

        /// <summary>
        /// 32 цикла ГОСТ 28147-89б зашифрование блока данных
        /// </summary>
        /// <param name="src">Исходный блок, 64 бита</param>
        /// <param name="dst">Зашифрованный блок, 64 бита</param>
        /// <param name="macMode">Если истина, то выполняются 16 циклов для выработки имитовставки, в противном случае - 
        /// полные 32 цикла зашифрования
        /// </param>
        public void Encrypt(GOST28147CipherBlock src, GOST28147CipherBlock dst, bool macMode)
        {
            //Первый цикл
            uint cm = src.N1 + this.k0;
            // The key addition wraps modulo 2^32 in C#'s default unchecked context. The sum is
            // split into bytes, e.g. cm = 0x12345678 indexes sbox3[0x12], sbox2[0x34], sbox1[0x56]
            // and sbox0[0x78]; cm >> 24 is already in 0..255 and needs no mask.
            uint d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            // XOR with the other half ends the round. Each new value is f(previous + key) XOR the
            // value before that, kept in three rotating locals d2, d1 and tmp instead of swapping
            // halves.
            d2 = d2 ^ src.N2;
            //Второй цикл
            cm = d2 + this.k1;
            uint d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            // src is read for the last time here and dst is written only at the end, so src and
            // dst may be the same block, as the ECB and MAC classes pass them.
            d1 = d1 ^ src.N1;
            //Третий цикл
            cm = d1 + this.k2;
            uint tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Четвертый цикл
            cm = tmp + this.k3;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Пятый цикл
            cm = d2 + this.k4;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Шестой цикл
            cm = d1 + this.k5;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Седьмой цикл
            cm = tmp + this.k6;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Восемьой цикл
            cm = d2 + this.k7;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Девятый цикл
            cm = d1 + this.k0;
            // Rounds 9 to 16 repeat k0 to k7 with the same rotation of locals; round 16 leaves its
            // output in d2 and round 15's in tmp.
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Десятый цикл
            cm = tmp + this.k1;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Одинадцатый цикл
            cm = d2 + this.k2;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двенадцатый цикл
            cm = d1 + this.k3;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Тринадцатый цикл
            cm = tmp + this.k4;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Четырнадцатый цикл
            cm = d2 + this.k5;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Пятнадцатый цикл
            cm = d1 + this.k6;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Шестнадцатый цикл
            cm = tmp + this.k7;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            // With macMode the method returns here after 16 rounds, so the MAC never reaches the
            // reversed pass.
            if (macMode)
            {
                // The 16-round result for the MAC: the newest value d2 goes to N1 and tmp to N2,
                // the opposite placement from the full path.
                dst.N1 = d2;
                dst.N2 = tmp;
                return;
            }
            //Семнадцатый цикл
            cm = d2 + this.k0;
            // Rounds 17 to 24 are the third pass of k0 to k7 and run only for full encryption.
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Восемнадцатый цикл
            cm = d1 + this.k1;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Девятнадцатый цикл
            cm = tmp + this.k2;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцатый цикл
            cm = d2 + this.k3;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двадцать первый цикл
            cm = d1 + this.k4;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Двадцать второй цикл
            cm = tmp + this.k5;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцать третий цикл
            cm = d2 + this.k6;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двадцать четвертый цикл
            cm = d1 + this.k7;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Двадцать пятый цикл
            cm = tmp + this.k7;
            // Rounds 25 to 32 take the key words in reverse, k7 down to k0, so the whole schedule
            // read backwards is exactly the one Decrypt uses.
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцать шестой цикл
            cm = d2 + this.k6;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двадцать седьмой цикл
            cm = d1 + this.k5;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Двадцать восьмой
            cm = tmp + this.k4;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцать девятый
            cm = d2 + this.k3;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Тридцатый
            cm = d1 + this.k2;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Тридцать первый
            cm = tmp + this.k1;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Тридцать второй
            cm = d2 + this.k0;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;

            // After round 32, d2 holds round 31's output and d1 holds round 32's; N2 gets the
            // newest value, and Decrypt places its result the same way.
            dst.N1 = d2;
            dst.N2 = d1;
        }

        /// <summary>
        /// Runs the same 32 rounds as Encrypt with the key order reversed: k0 to k7 once, then k7
        /// down to k0 three times, which makes it the inverse of Encrypt's full path. There is no
        /// 16-round variant. As in Encrypt, src is read only in the first two rounds and dst is
        /// written last, so ECB decrypts a block in place.
        /// </summary>
        public void Decrypt(GOST28147CipherBlock src, GOST28147CipherBlock dst)
        {
            //Первый цикл
            uint cm = src.N1 + this.k0;
            // The round code is identical to Encrypt's; only the key word chosen for each round
            // differs.
            uint d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ src.N2;
            //Второй цикл
            cm = d2 + this.k1;
            uint d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ src.N1;
            //Третий цикл
            cm = d1 + this.k2;
            uint tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Четвертый цикл
            cm = tmp + this.k3;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Пятый цикл
            cm = d2 + this.k4;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Шестой цикл
            cm = d1 + this.k5;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Седьмой цикл
            cm = tmp + this.k6;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Восемьой цикл
            cm = d2 + this.k7;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Девятый цикл
            cm = d1 + this.k7;
            // From round 9 the key words run k7 down to k0, and this reversed pass repeats for
            // rounds 17 to 24 and 25 to 32.
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Десятый цикл
            cm = tmp + this.k6;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Одинадцатый цикл
            cm = d2 + this.k5;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двенадцатый цикл
            cm = d1 + this.k4;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Тринадцатый цикл
            cm = tmp + this.k3;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Четырнадцатый цикл
            cm = d2 + this.k2;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Пятнадцатый цикл
            cm = d1 + this.k1;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Шестнадцатый цикл
            cm = tmp + this.k0;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Семнадцатый цикл
            cm = d2 + this.k7;
            // Rounds 17 to 24, the second reversed pass, mirror Encrypt's second pass over k0 to
            // k7.
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Восемнадцатый цикл
            cm = d1 + this.k6;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Девятнадцатый цикл
            cm = tmp + this.k5;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцатый цикл
            cm = d2 + this.k4;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двадцать первый цикл
            cm = d1 + this.k3;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Двадцать второй цикл
            cm = tmp + this.k2;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцать третий цикл
            cm = d2 + this.k1;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двадцать четвертый цикл
            cm = d1 + this.k0;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Двадцать пятый цикл
            cm = tmp + this.k7;
            // Rounds 25 to 32, the last reversed pass, mirror Encrypt's first pass; round 32 uses
            // k0, as Encrypt's round 1 does.
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцать шестой цикл
            cm = d2 + this.k6;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Двадцать седьмой цикл
            cm = d1 + this.k5;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Двадцать восьмой
            cm = tmp + this.k4;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Двадцать девятый
            cm = d2 + this.k3;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;
            //Тридцатый
            cm = d1 + this.k2;
            tmp = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            tmp = tmp ^ d2;
            //Тридцать первый
            cm = tmp + this.k1;
            d2 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d2 = d2 ^ d1;
            //Тридцать второй
            cm = d2 + this.k0;
            d1 = sbox3[cm >> 24] | sbox2[(cm >> 16) & 0xFF] | sbox1[(cm >> 8) & 0xFF] | sbox0[cm & 0xFF];
            d1 = d1 ^ tmp;

            // Same output placement as Encrypt: round 31's value goes to N1 and round 32's to N2,
            // so decrypting an Encrypt output returns the original halves.
            dst.N1 = d2;
            dst.N2 = d1;
        }
    }
}
