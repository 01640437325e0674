using System;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Реализация алгоритма выработки имитовставки по ГОСТ 28147-89
    /// </summary>
    public sealed class GOST28147CipherMAC
    {
        /// <summary>
        /// Bits already XORed into the current block, a multiple of 8 in 0..56 between calls. It
        /// differs from the cipher modes, where 0 means an empty block rather than one needing a
        /// new gamma.
        /// </summary>
        private int macOff;
        private GOST28147CipherBlock mac = new GOST28147CipherBlock();
        private GOST28147CipherCycle cipherCycle;
        private bool initialized = false;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="param">Параметры алгоритма</param>
        public GOST28147CipherMAC(GOST28147CipherParams param)
        {
            cipherCycle = new GOST28147CipherCycle(param);
        }

        /// <summary>
        /// Инициализация алгоритма
        /// </summary>
        /// <param name="key">Ключ алгоритма</param>
        public void Init(GOST28147SecretKey key)
        {
            cipherCycle.Init(key.GetIntValue());
            // Clears any MAC in progress, so Init always starts a new message.
            Reset();
            initialized = true;
        }

        private void Reset()
        {
            mac.N1 = 0;
            mac.N2 = 0;
            macOff = 0;
        }

        /// <summary>
        /// Обработка блока данных
        /// </summary>
        /// <param name="buf">Массив данных</param>
        /// <param name="off">Смещение в массиве, с которого начинаются необрабатываемые данные</param>
        /// <param name="len">Длина блока данных в byte для обработки</param>
        public void Update(byte[] buf, int off, int len)
        {
            if (!initialized)
                throw new InvalidOperationException("cipher was not initialized");

            int cur = off;

            //если есть не заполненный блок, то очередное обрабатываемое значение просто запишем его в уже имеющийся
            if (macOff != 0)
            {
                //первые 4 байта
                while ((macOff < 32) && (len-- > 0))
                {
                    // Data is XORed into the running MAC state. Encryption happens only once 8
                    // bytes have been gathered.
                    mac.N1 ^= (((UInt32)(buf[cur++] & 0xFF)) << macOff);
                    macOff += 8;
                }

                //вторые 4 байта
                while ((macOff < 64) && (len-- > 0))
                {
                    mac.N2 ^= (((UInt32)(buf[cur++] & 0xFF)) << macOff);
                    macOff += 8;
                }

                // если набрали 64 бита - то будем шифровать
                if (macOff == 64)
                {
                    cipherCycle.Encrypt(mac, mac, true);
                    macOff = 0;
                }
            }

            // обработка
            if (len > 0)
            {
                // Whole blocks only. Reaching here means macOff is 0, so aligned XOR is valid.
                int end = cur + (len & 0x7ffffff8);

                while (cur < end)
                {
                    //Делаем 8-байтный блок, сразу объединяя младшую и старшую часть
                    mac.N1 ^= ((uint)(buf[cur++] & 0xFF) |
                        ((uint)(buf[cur++] & 0xFF) << 8) |
                        ((uint)(buf[cur++] & 0xFF) << 16) |
                        ((uint)(buf[cur++]) << 24));
                    mac.N2 ^= ((uint)(buf[cur++] & 0xFF) |
                        ((uint)(buf[cur++] & 0xFF) << 8) |
                        ((uint)(buf[cur++] & 0xFF) << 16) |
                        ((uint)(buf[cur++]) << 24));

                    // Runs 16 rounds in place, chaining each block through the MAC state.
                    cipherCycle.Encrypt(mac, mac, true);
                }
                len &= 0x07;

                //первые 4 байта
                while ((macOff < 32) && (len-- > 0))
                {
                    mac.N1 ^= (((UInt32)(buf[cur++] & 0xFF)) << macOff);
                    macOff += 8;
                }

                //вторые 4 байта
                while ((macOff < 64) && (len-- > 0))
                {
                    mac.N2 ^= (((UInt32)(buf[cur++] & 0xFF)) << macOff);
                    macOff += 8;
                }
            }
        }

        /// <summary>
        /// Дополнения последнего блока данных и получения его имитовставки
        /// </summary>
        /// <returns>Значение имитовставки</returns>
        public byte[] DoFinal()
        {
            if (!initialized)
                throw new InvalidOperationException("cipher was not initialized");

            // A partial last block is effectively zero-padded, since its missing bytes were never
            // XORed in. With no data at all, no Encrypt runs and the result is four zero bytes.
            if (macOff != 0)
                cipherCycle.Encrypt(mac, mac, true);

            // The result is only the low 32 bits of N1, 4 bytes in little-endian order.
            byte[] hash = new byte[4];
            hash[0] = (byte)mac.N1;
            hash[1] = (byte)(mac.N1 >> 8);
            hash[2] = (byte)(mac.N1 >> 16);
            hash[3] = (byte)(mac.N1 >> 24);

            // Clears state so the same key can be reused for the next message without calling Init
            // again.
            Reset();
            return hash;
        }
    }
}
