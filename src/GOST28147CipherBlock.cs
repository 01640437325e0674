/*
 * Holds one 64-bit cipher block as two 32-bit halves and converts it to and from 8 bytes in
 * little-endian order, with the first four bytes forming N1 and the last four N2.
 */
namespace Garrevik.Security.Core
{
    /// <summary>
    /// Блок данных ГОСТ 28147
    /// </summary>

    class GOST28147CipherBlock
    {
        /// <summary>
        /// первые четыре байта блока
        /// </summary>
        public uint N1;
        /// <summary>
        /// последние четыре байта блока
        /// </summary>
        public uint N2;

        /// <summary>
        /// Reads exactly 8 bytes starting at srcOff; e.g. bytes 01 02 03 04 give N1 = 0x04030201.
        /// </summary>
        public void FromBytes(byte[] src, int srcOff)
        {
            N1 = ((uint)(src[srcOff++] & 0xFF) |
                ((uint)(src[srcOff++] & 0xFF) << 8) |
                ((uint)(src[srcOff++] & 0xFF) << 16) |
                ((uint)(src[srcOff++]) << 24));
            N2 = ((uint)(src[srcOff++] & 0xFF) |
                ((uint)(src[srcOff++] & 0xFF) << 8) |
                ((uint)(src[srcOff++] & 0xFF) << 16) |
                ((uint)(src[srcOff]) << 24));
        }

        /// <summary>
        /// Inverse of FromBytes: each cast to byte keeps only the low 8 bits of the shifted half.
        /// </summary>
        public void ToBytes(byte[] dst, int dstOff)
        {
            dst[dstOff++] = (byte)N1;
            dst[dstOff++] = (byte)(N1 >> 8);
            dst[dstOff++] = (byte)(N1 >> 16);
            dst[dstOff++] = (byte)(N1 >> 24);
            dst[dstOff++] = (byte)N2;
            dst[dstOff++] = (byte)(N2 >> 8);
            dst[dstOff++] = (byte)(N2 >> 16);
            dst[dstOff] = (byte)(N2 >> 24);
            
        }
    }
}
