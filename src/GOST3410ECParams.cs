namespace Garrevik.Security.Core
{
    /// <summary>
    /// Curve y^2 = x^3 + ax + b over the prime field of p, each value 8 words, most significant
    /// first.
    /// </summary>
    internal sealed class GOST3410ECParams
    {
        private readonly uint[] p, a, b;

        internal GOST3410ECParams(uint[] p, uint[] a, uint[] b)
        {
            this.p = p;
            this.a = a;
            this.b = b;
        }

        internal uint[] GetInternalP()
        {
            return p;
        }

        internal uint[] GetInternalA()
        {
            return a;
        }

        internal uint[] GetInternalB()
        {
            return b;
        }
    }
}
