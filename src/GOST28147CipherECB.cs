using System;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Алгоритм шифрования ГОСТ в режиме простой замены (ECB).
    /// </summary>
    public sealed class GOST28147CipherECB
    {
        /// <summary>
        /// Режим шифрования
        /// </summary>
        public const int ENCRYPT = 0;
        /// <summary>
        /// Режим расшифрования
        /// </summary>
        public const int DECRYPT = 1;

        private GOST28147CipherCycle cipherCycle;
        private int mode;
        private bool initialized = false; //Признак того, что алгоритм инициализирован
        private GOST28147CipherBlock block = new GOST28147CipherBlock();

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="param">Параметры алгоритма.</param>
        public GOST28147CipherECB(GOST28147CipherParams param)
        {
            cipherCycle = new GOST28147CipherCycle(param);
        }

        /// <summary>
        /// Инициализация алгоритма.
        /// </summary>
        /// <param name="mode">Режим шифрования (ENCRYPT) или расшифрования (DECRYPT)</param>
        /// <param name="key">Ключ шифрования.</param>
        public void Init(int mode, GOST28147SecretKey key)
        {
            if (mode != ENCRYPT && mode != DECRYPT)
                throw new ArgumentException("invalid mode specified");
            cipherCycle.Init(key.GetIntValue());
            this.mode = mode;
            initialized = true;
        }

        /// <summary>
        /// Крипторазование блока данных.
        /// </summary>
        /// <param name="src">Исходные данные. Длина должна быть кратна 8 байтам.</param>
        /// <param name="srcOff">Смещение в массиве исходных данных, с которого необходимо начать обработку.</param>
        /// <param name="dst">Результат обработки данных. Длина массива не должна быть меньше, чем len.
        /// Длина должна быть кратна 8 байтам</param>
        /// <param name="dstOff">Смещение в массиве результата, с которого начать записывать результат.</param>
        /// <param name="len">Количество байт данных, подлежащих обработке.</param>
        public void Crypt(byte[] src, int srcOff, byte[] dst, int dstOff, int len)
        {
            if (!initialized)
                throw new InvalidOperationException("cipher was not initialized");
            // Only whole 8-byte blocks are accepted. There is no padding and no state carried
            // between calls.
            if ((len & 0x07) != 0)
                throw new ArgumentException("wrong length specified");
            if ((src == dst) && (dstOff > srcOff))
                throw new ArgumentException("src == dst, condition srcOff >= dstOff is not met");

            // Each block is read fully into block before any byte of dst is written. That is why
            // in-place use with dstOff == srcOff works.
            int end = srcOff + len;

            while (srcOff < end)
            {
                // The same little-endian layout as GOST28147CipherBlock.FromBytes, written inline.
                block.N1 = ((uint)(src[srcOff++] & 0xFF) |
                    ((uint)(src[srcOff++] & 0xFF) << 8) |
                    ((uint)(src[srcOff++] & 0xFF) << 16) |
                    ((uint)(src[srcOff++]) << 24));
                block.N2 = ((uint)(src[srcOff++] & 0xFF) |
                    ((uint)(src[srcOff++] & 0xFF) << 8) |
                    ((uint)(src[srcOff++] & 0xFF) << 16) |
                    ((uint)(src[srcOff++]) << 24));

                if (mode == ENCRYPT)
                    cipherCycle.Encrypt(block, block, false);
                else
                    cipherCycle.Decrypt(block, block);

                dst[dstOff++] = (byte)block.N1;
                dst[dstOff++] = (byte)(block.N1 >> 8);
                dst[dstOff++] = (byte)(block.N1 >> 16);
                dst[dstOff++] = (byte)(block.N1 >> 24);
                dst[dstOff++] = (byte)block.N2;
                dst[dstOff++] = (byte)(block.N2 >> 8);
                dst[dstOff++] = (byte)(block.N2 >> 16);
                dst[dstOff++] = (byte)(block.N2 >> 24);
            }
        }
    }

}
