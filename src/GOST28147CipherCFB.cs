/*
 * Encrypts or decrypts a byte stream in cipher feedback mode, in calls of any length that need not
 * be multiples of 8. Init loads the IV into the feedback register and marks the gamma as spent.
 * Each Crypt call first uses gamma bytes left over from the previous call, then whole 8-byte
 * blocks, then a tail of up to 7 bytes whose position is kept in gammaOff. Each new gamma is the
 * 32-round encryption of the last complete ciphertext block, or of the IV for the first block, and
 * Crypt throws until Init has run.
 */
using System;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Гаммирование с обратной связью в соответствии с ГОСТ 28147-89 (раздел 4)
    /// </summary>
    public sealed class GOST28147CipherCFB
    {
        /// <summary>
        /// Режим шифрования
        /// </summary>
        public const int ENCRYPT = 0;
        /// <summary>
        /// Режим расшифрования
        /// </summary>
        public const int DECRYPT = 1;

        /// <summary>
        /// Block transform shared by both directions; CFB runs only its encryption, even when
        /// decrypting.
        /// </summary>
        private GOST28147CipherCycle cipherCycle;
        private int mode;

        /// <summary>
        /// Holds the ciphertext bytes of the block in progress, OR-ed in at their bit offsets, so
        /// it must be zero whenever a new block starts.
        /// </summary>
        private GOST28147CipherBlock feed = new GOST28147CipherBlock(); //Регистр обратной связи
        private GOST28147CipherBlock gamma = new GOST28147CipherBlock(); //Выработанная гамма
        /// <summary>
        /// Bit offset, 0 to 64 in steps of 8, of the next unused gamma byte; 64 means there is no
        /// usable gamma, so the next Crypt call first encrypts feed into one.
        /// </summary>
        private int gammaOff = 64; //Смещение в выработанной гамме
        private bool initialized = false; //Признак того, что алгоритм инициализирован

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="param">Параметры алгоритма.</param>
        public GOST28147CipherCFB(GOST28147CipherParams param)
        {
            cipherCycle = new GOST28147CipherCycle(param);
        }

        /// <summary>
        /// Инициализация алгоритма.
        /// </summary>
        /// <param name="mode">Режим шифрования (ENCRYPT) или расшифрования (DECRYPT)</param>
        /// <param name="key">Ключ шифрования</param>
        /// <param name="sync">Вектор инициализации. Должен быть массивом длины 8</param>
        public void Init(int mode, GOST28147SecretKey key, byte[] sync)
        {
            // Both checks run before any field changes, so a rejected call leaves the earlier
            // state intact.
            if (sync.Length != 8)
                throw new ArgumentException("sync must be 8 byte long");
            if (mode != ENCRYPT && mode != DECRYPT)
                throw new ArgumentException("invalid mode specified");

            this.mode = mode;
            // The IV becomes the feedback register, and gammaOff = 64 makes the first Crypt call
            // turn it into the first gamma; calling Init again restarts the stream.
            feed.FromBytes(sync, 0);
            gammaOff = 64;
            initialized = true;

            cipherCycle.Init(key.GetIntValue());
        }

        /// <summary>
        /// Крипторазование блока данных.
        /// </summary>
        /// <param name="src">Исходные данные.</param>
        /// <param name="srcOff">Смещение в массиве исходных данных, с которого необходимо начать обработку.</param>
        /// <param name="dst">Результат обработки данных. Длина массива должна быть не меньше, чем len</param>
        /// <param name="dstOff">Смещение в массиве результата, с которого начать записывать результат</param>
        /// <param name="len">Количество байт данных, подлежащих обработке.</param>
        public void Crypt(byte[] src, int srcOff, byte[] dst, int dstOff, int len)
        {
            if (!initialized)
                throw new InvalidOperationException("cipher was not initialized");
            // In-place use works only when output does not run ahead of input; with dstOff >
            // srcOff a write would replace input bytes before they are read.
            if ((src == dst) && (dstOff > srcOff))
                throw new ArgumentException("src == dst, condition srcOff >= dstOff is not met");

            // Both branches run the same three phases and differ only in where the feedback comes
            // from: the output when encrypting, the input when decrypting, which is ciphertext in
            // both cases.
            if (mode == ENCRYPT)
            {
                //если остались необработанные байты гаммы с предыдущих блоков - обработаем их
                if (gammaOff != 0)
                {
                    //первые 4 байта
                    while ((gammaOff < 32) && (len-- > 0))
                    {
                        // Uses the gamma byte at bit offset gammaOff, e.g. gammaOff = 16 takes
                        // bits 16 to 23 of N1, then stores the resulting ciphertext byte at the
                        // same offset in feed.
                        dst[dstOff] = (byte)(src[srcOff++] ^ ((gamma.N1 >> gammaOff) & 0xFF));
                        feed.N1 |= ((uint)(dst[dstOff++] & 0xFF)) << gammaOff;
                        gammaOff += 8;
                    }

                    //вторые 4 байта
                    while ((gammaOff < 64) && (len-- > 0))
                    {
                        dst[dstOff] = (byte)(src[srcOff++] ^ ((gamma.N2 >> gammaOff) & 0xFF));
                        feed.N2 |= ((uint)(dst[dstOff++] & 0xFF)) << gammaOff;
                        gammaOff += 8;
                    }

                    //все 8 байт обработаны - нужно выработать следующую гамму
                    if (gammaOff == 64)
                    {
                        // The completed ciphertext block in feed produces the next gamma, and feed
                        // is cleared so the next block can be built with OR.
                        cipherCycle.Encrypt(feed, gamma, false);
                        feed.N1 = 0;
                        feed.N2 = 0;
                        gammaOff = 0;
                    }
                }

                //сами данные
                if (len > 0)
                {
                    // Reached only with gammaOff at 0, because leftover loops that ran out of data
                    // leave len at or below 0. The mask rounds len down to whole blocks: len = 21
                    // gives end = srcOff + 16, two blocks, leaving 5 tail bytes.
                    int end = srcOff + (len & 0x7ffffff8);

                    while (srcOff < end)
                    {
                        dst[dstOff++] = (byte)(src[srcOff++] ^ gamma.N1);
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N1 >> 8));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N1 >> 16));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N1 >> 24));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ gamma.N2);
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N2 >> 8));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N2 >> 16));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N2 >> 24));

                        // The eight ciphertext bytes just written are read back from dst, so the
                        // next gamma is the encryption of this ciphertext block.
                        feed.FromBytes(dst, dstOff - 8);
                        cipherCycle.Encrypt(feed, gamma, false);
                    }

                    // Leaves the 0 to 7 tail bytes; feed is cleared because the tail loops OR into
                    // it, and gammaOff ends at the tail length times 8, e.g. 40 for 5 bytes, for
                    // the next call to resume from.
                    len &= 0x07;
                    feed.N1 = 0;
                    feed.N2 = 0;

                    //первые 4 байта
                    while ((gammaOff < 32) && (len-- > 0))
                    {
                        dst[dstOff] = (byte)(src[srcOff++] ^ ((gamma.N1 >> gammaOff) & 0xFF));
                        feed.N1 |= ((uint)(dst[dstOff++] & 0xFF)) << gammaOff;
                        gammaOff += 8;
                    }

                    //вторые 4 байта
                    while ((gammaOff < 64) && (len-- > 0))
                    {
                        dst[dstOff] = (byte)(src[srcOff++] ^ ((gamma.N2 >> gammaOff) & 0xFF));
                        feed.N2 |= ((uint)(dst[dstOff++] & 0xFF)) << gammaOff;
                        gammaOff += 8;
                    }
                }
            }
            else
            {
                //если остались необработанные байты гаммы с предыдущих блоков - обработаем их
                if (gammaOff != 0)
                {
                    //первые 4 байта
                    while ((gammaOff < 32) && (len-- > 0))
                    {
                        // The ciphertext byte goes into feed before dst is written, so with src ==
                        // dst the feedback is still ciphertext and not the plaintext that
                        // overwrites it.
                        feed.N1 |= ((uint)(src[srcOff] & 0xFF)) << gammaOff;
                        dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N1 >> gammaOff) & 0xFF));
                        gammaOff += 8;
                    }

                    //вторые 4 байта
                    while ((gammaOff < 64) && (len-- > 0))
                    {
                        feed.N2 |= ((uint)(src[srcOff] & 0xFF)) << gammaOff;
                        dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N2 >> gammaOff) & 0xFF));
                        gammaOff += 8;
                    }

                    //все 8 байт обработаны - нужно выработать следующую гамму
                    if (gammaOff == 64)
                    {
                        cipherCycle.Encrypt(feed, gamma, false);
                        feed.N1 = 0;
                        feed.N2 = 0;
                        gammaOff = 0;
                    }
                }

                //сами данные
                if (len > 0)
                {
                    int end = srcOff + (len & 0x7ffffff8);

                    while (srcOff < end)
                    {
                        // Feed is loaded from src before the XORs because, with src == dst at
                        // equal offsets, these bytes are overwritten next.
                        feed.FromBytes(src, srcOff);

                        dst[dstOff++] = (byte)(src[srcOff++] ^ gamma.N1);
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N1 >> 8));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N1 >> 16));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N1 >> 24));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ gamma.N2);
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N2 >> 8));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N2 >> 16));
                        dst[dstOff++] = (byte)(src[srcOff++] ^ (gamma.N2 >> 24));

                        // As when encrypting, the next gamma is the encryption of the ciphertext
                        // block just consumed, so both sides derive the same gamma sequence.
                        cipherCycle.Encrypt(feed, gamma, false);
                    }

                    len &= 0x07;
                    feed.N1 = 0;
                    feed.N2 = 0;

                    //первые 4 байта
                    while ((gammaOff < 32) && (len-- > 0))
                    {
                        feed.N1 |= ((uint)(src[srcOff] & 0xFF)) << gammaOff;
                        dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N1 >> gammaOff) & 0xFF));
                        gammaOff += 8;
                    }

                    //вторые 4 байта
                    while ((gammaOff < 64) && (len-- > 0))
                    {
                        feed.N2 |= ((uint)(src[srcOff] & 0xFF)) << gammaOff;
                        dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N2 >> gammaOff) & 0xFF));
                        gammaOff += 8;
                    }
                }
            }
        }
    }
}
