using System;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Режим гаммирования по стандарту ГОСТ 28147-89.
    /// </summary>
    public sealed class GOST28147CipherCTR
    {
        /// <summary>
        /// Counter increments: N1 advances by C2 and N2 by C1 on every block.
        /// </summary>
        private const uint C1 = 0x01010104; //используемые константы
        private const uint C2 = 0x01010101;

        private GOST28147CipherCycle cipherCycle;
        private uint[] key;

        /// <summary>
        /// Holds the encrypted sync value from Init, then one step per block. The gamma for a block
        /// is E(feed), and feed itself is never output.
        /// </summary>
        private GOST28147CipherBlock feed = new GOST28147CipherBlock(); //текущий синхропосылка (регистр обратной связи)
        private GOST28147CipherBlock gamma = new GOST28147CipherBlock(); //выработанная гамма
        private int gammaOff = 64; //смещение в выработанной гамме
        private bool initialized = false; //признак того, что алгоритм инициализирован

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="param">Параметры S-блоков (4КБ).</param>
        public GOST28147CipherCTR(GOST28147CipherParams param)
        {
            cipherCycle = new GOST28147CipherCycle(param);
        }

        /// <summary>
        /// Инициализация алгоритма.
        /// </summary>
        /// <param name="key">Ключ шифрования</param>
        /// <param name="sync">Синхропосылка. Должен быть массивом длины 8.</param>
        public void Init(GOST28147SecretKey key, byte[] sync)
        {
            if (sync.Length != 8)
                throw new ArgumentException("sync must be 8 byte long");

            feed.FromBytes(sync, 0);
            gammaOff = 64;

            this.key = key.GetIntValue();
            cipherCycle.Init(this.key);
            // Encrypts the sync value in place once, so the counter starts from E(sync), not from
            // sync itself.
            cipherCycle.Encrypt(feed, feed, false);

            initialized = true;
        }

        /// <summary>
        /// Крипторазование данных (нечетное количество байт можно обрабатывать).
        /// </summary>
        /// <param name="src">Исходные данные.</param>
        /// <param name="srcOff">Смещение в массиве исходных данных, с которого необходимо начать обработку.</param>
        /// <param name="dst">Результат обработки данных. Длина массива должна быть не меньше, чем len.</param>
        /// <param name="dstOff">Смещение в массиве результата, с которого начать записывать результат.</param>
        /// <param name="len">Количество байт данных, подлежащих обработке.</param>
        public void Crypt(byte[] src, int srcOff, byte[] dst, int dstOff, int len)
        {
            if (!initialized)
                throw new InvalidOperationException("cipher was not initialized");
            if ((src == dst) && (dstOff > srcOff))
                throw new ArgumentException("src == dst, condition srcOff >= dstOff is not met");

            //если остались необработанные байты гаммы с предыдущих блоков - обработаем их
            if (gammaOff != 0)
            {
                //первые 4 байта
                while ((gammaOff < 32) && (len-- > 0))
                {
                    dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N1 >> gammaOff) & 0xFF));
                    gammaOff += 8;
                }

                //вторые 4 байта
                while ((gammaOff < 64) && (len-- > 0))
                {
                    dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N2 >> gammaOff) & 0xFF));
                    gammaOff += 8;
                }

                //все 8 байт обработаны - нужно выработать следующую гамму
                if (gammaOff == 64)
                {
                    // Steps the counter before encrypting, so the first gamma after Init is
                    // E(E(sync) stepped once).
                    UpdateFeed();
                    cipherCycle.Encrypt(feed, gamma, false);
                    gammaOff = 0;
                }
            }

            //сами данные
            if (len > 0)
            {

                // len is rounded down to a multiple of 8: 13 gives 8 bytes here and 5 in the tail.
                // At this point gammaOff is 0.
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

                    // Inline copy of UpdateFeed. Keep the two identical, or the bulk path and the
                    // byte path will produce different gamma.
                    feed.N1 += C2;
                    feed.N2 += C1;
                    // Catches wraparound of the N2 addition: a wrapped sum is always smaller than
                    // C1. Adding 1 then makes N2 count modulo 2^32 - 1. Example: 0xFFFFFFFF + C1
                    // wraps to 0x01010103, and the +1 gives 0x01010104.
                    if (feed.N2 < C1)
                        feed.N2++;

                    cipherCycle.Encrypt(feed, gamma, false);
                }

                len &= 0x07;

                //первые 4 байта
                while ((gammaOff < 32) && (len-- > 0))
                {
                    dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N1 >> gammaOff) & 0xFF));
                    gammaOff += 8;
                }

                //вторые 4 байта
                while ((gammaOff < 64) && (len-- > 0))
                {
                    dst[dstOff++] = (byte)(src[srcOff++] ^ ((gamma.N2 >> gammaOff) & 0xFF));
                    gammaOff += 8;
                }
            }
        }

        /// <summary>
        /// Генерация синхропосылки для следующего блока обработки на основе текущей синхропосылки.
        /// </summary>
        /// <returns>Новая синхропосылка.</returns>
        public byte[] NextSync()
        {
            if (!initialized)
                throw new InvalidOperationException("cipher was not initialized");

            // Any unused gamma bytes are discarded. The next Crypt generates fresh gamma from
            // feed.
            gammaOff = 64;
            // Decrypts the current counter. This uses gamma as scratch space, and the bytes
            // returned are that decrypted block.
            cipherCycle.Decrypt(feed, gamma);

            byte[] outsync = new byte[8];
            gamma.ToBytes(outsync, 0);

            return outsync;
        }


        private void UpdateFeed()
        {
            feed.N1 += C2;
            feed.N2 += C1;
            if (feed.N2 < C1)
                feed.N2++;
        }
    }
}
