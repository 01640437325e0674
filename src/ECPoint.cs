/*
 * Point with three coordinate arrays x, y and z, each in BigInt's most-significant-first word
 * layout, plus a slot for a cached array of precomputed points. Every constructor stores fresh
 * arrays, and the two-coordinate forms set z to 1. Equality compares x and y by value, and the
 * hash uses x alone, so equal points hash alike.
 */
using System;

namespace Garrevik.Security.Core
{
    sealed class ECPoint
    {
        /// <summary>
        /// Precomputed point table, null until SetPrecomp; reads and writes lock on the point
        /// itself.
        /// </summary>
        ECPoint[] precomp = null;
        public uint[] x, y, z;

        public ECPoint(uint[] vx, uint[] vy, uint[] vz)
        {
            int n = vx.Length;
            x = new uint[n];
            y = new uint[n];
            z = new uint[n];
            Utils.Copy(vx, x);
            Utils.Copy(vy, y);
            Utils.Copy(vz, z);
        }

        public ECPoint(uint[] vx, uint[] vy)
        {
            int n = vx.Length;
            x = new uint[n];
            y = new uint[n];
            z = new uint[n];
            Utils.Copy(vx, x);
            Utils.Copy(vy, y);
            // z = 1 in the low word, since the last index is the least significant.
            z[n - 1] = 1;
        }

        /// <summary>
        /// x and y come from byte arrays through Utils.FromByteArray at n words each.
        /// </summary>
        public ECPoint(byte[] vx, byte[] vy, int n)
        {
            x = Utils.FromByteArray(vx, n);
            y = Utils.FromByteArray(vy, n);
            z = new uint[n];
            z[n - 1] = 1;
        }

        public ECPoint[] GetPrecomp()
        {
            lock (this)
            {
                return precomp;
            }
        }

        public void SetPrecomp(ECPoint[] precomp)
        {
            lock (this)
            {
                this.precomp = precomp;
            }
        }

        public override bool Equals(Object obj)
        {
            if (obj == this)
            {
                return true;
            }

            if (!(obj is ECPoint))
            {
                return false;
            }

            // z is not compared, only x and y.
            ECPoint p = (ECPoint)obj;
            if (!BigInt.Equals(x, p.x))
            {
                return false;
            }

            if (!BigInt.Equals(y, p.y))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return BigInt.GetHashCode(x);
        }
    }
}
