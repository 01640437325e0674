using System;

namespace Garrevik.Security.Core
{
    /// <summary>
    /// Conversions and copies of numbers held as word arrays, most significant word first, and of
    /// big-endian byte strings.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Puts src at the low end of dst and zeroes the other words of dst. Where src is longer,
        /// only its low words that fit are copied.
        /// </summary>
        public static void Copy(uint[] src, uint[] dst)
        {
            int len = Math.Min(src.Length, dst.Length);
            Array.Copy(src, src.Length - len, dst, dst.Length - len, len);
            Array.Clear(dst, 0, dst.Length - len);
        }

        /// <summary>
        /// The number of words from the first non-zero word to the end; 0 for zero.
        /// </summary>
        public static int WordLength(uint[] a)
        {
            int i = 0;
            while (i < a.Length && a[i] == 0)
            {
                i++;
            }

            return a.Length - i;
        }

        /// <summary>
        /// The length of b without its leading zero bytes, rounded up to a multiple of 4.
        /// </summary>
        public static int WordByteLength(byte[] b)
        {
            int i = 0;
            while (i < b.Length && b[i] == 0)
            {
                i++;
            }

            return (b.Length - i + 3) & ~3;
        }

        public static uint[] FromByteArray(byte[] b, int n)
        {
            uint[] r = new uint[n];
            FromByteArray(b, r);
            return r;
        }

        /// <summary>
        /// Fills all of r with b, right-aligned. The most significant bytes that do not fit are
        /// dropped.
        /// </summary>
        public static void FromByteArray(byte[] b, uint[] r)
        {
            Array.Clear(r, 0, r.Length);
            for (int j = 0; j < b.Length && (j >> 2) < r.Length; j++)
            {
                r[r.Length - 1 - (j >> 2)] |= (uint)b[b.Length - 1 - j] << ((j & 3) << 3);
            }
        }

        public static byte[] ToByteArray(uint[] a, int len)
        {
            byte[] r = new byte[len];
            ToByteArray(a, r);
            return r;
        }

        /// <summary>
        /// Fills all of r with the low bytes of a, big-endian, zero-padded on the left.
        /// </summary>
        public static void ToByteArray(uint[] a, byte[] r)
        {
            for (int j = 0; j < r.Length; j++)
            {
                r[r.Length - 1 - j] = (j >> 2) < a.Length ? (byte)(a[a.Length - 1 - (j >> 2)] >> ((j & 3) << 3)) : (byte)0;
            }
        }

        /// <summary>
        /// Levels 0 to 8 are the comb width itself; 0 means no table.
        /// </summary>
        public static int GetWidthByOptLevel(int optLevel)
        {
            if (optLevel < 0 || optLevel > 8)
            {
                throw new ArgumentException("optimization level must be in 0..8");
            }

            return optLevel;
        }
    }
}
