using System;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Ключ ГОСТ 28147-89
    /// </summary>
    public sealed class GOST28147SecretKey
    {
        private readonly uint[] key = new uint[8];

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="key">Ключ, 32 байта</param>
        public GOST28147SecretKey(byte[] key)
        {
            if (key.Length != 32)
                throw new ArgumentException("key must be 32 byte long");

            // Subkey k_i is read little-endian from bytes 4i..4i+3, as GOST28147CipherBlock reads
            // a block.
            GOST28147CipherBlock block = new GOST28147CipherBlock();
            for (int i = 0; i < 8; i += 2)
            {
                block.FromBytes(key, i << 2);
                this.key[i] = block.N1;
                this.key[i + 1] = block.N2;
            }
        }

        internal uint[] GetIntValue()
        {
            return key;
        }
    }
}
