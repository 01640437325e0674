using System;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Параметры ГОСТ 28147-89 (узел замены)
    /// </summary>
    public sealed class GOST28147CipherParams
    {
        /// <summary>
        /// Four 256-entry tables, one per byte of the round sum, lowest byte first. Each entry is
        /// that byte substituted and placed at its byte position, then rotated left by 11.
        /// </summary>
        internal readonly uint[][] InternalSBox = new uint[4][];

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="sbox">Узел замены, 128 байт: 8 строк по 16 значений 0..15; строка i заменяет
        /// i-й 4-битный блок суммы, начиная с младшего</param>
        public GOST28147CipherParams(byte[] sbox)
        {
            if (sbox.Length != 128)
                throw new ArgumentException("sbox must be 128 byte long");

            for (int t = 0; t < 4; t++)
            {
                InternalSBox[t] = new uint[256];
                for (int x = 0; x < 256; x++)
                {
                    uint v = (uint)(sbox[(t << 5) + (x & 0x0F)] | (sbox[(t << 5) + 16 + (x >> 4)] << 4)) << (t << 3);
                    InternalSBox[t][x] = (v << 11) | (v >> 21);
                }
            }
        }
    }
}
