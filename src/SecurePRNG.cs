using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Криптографически стойкий генератор случайных чисел
    /// </summary>
    public sealed class SecurePRNG
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public SecurePRNG()
        {
        }

        /// <summary>
        /// Заполняет r[off] .. r[off + len - 1] случайными словами
        /// </summary>
        public void NextIntegers(uint[] r, int off, int len)
        {
            RandomNumberGenerator.Fill(MemoryMarshal.AsBytes(new Span<uint>(r, off, len)));
        }
    }
}
