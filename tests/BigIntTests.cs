using System;
using Xunit;

namespace Garrevik.Security.Core.Tests
{
    public class BigIntTests
    {
        [Fact]
        public void DivideCorrectsATrialDigitAbove2To32()
        {
            // (p - 1)^2 = (p - 2)p + 1 for p = 2^256 - 617: the divisor's top word is all ones, so
            // the trial digit from two all-ones dividend words is 2^32 + 1.
            uint[] p = Utils.FromByteArray(Convert.FromHexString(
                "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD97"), 8);
            BigInt bigInt = new BigInt(8);
            uint[] pMinusOne = new uint[8], pMinusTwo = new uint[8], square = new uint[16];
            bigInt.Subtract(p, bigInt.one, pMinusOne);
            bigInt.Subtract(pMinusOne, bigInt.one, pMinusTwo);
            bigInt.Multiply(pMinusOne, pMinusOne, square);

            uint[] q = new uint[16], r = new uint[8];
            bigInt.Divide(square, p, q, r);
            Assert.Equal(pMinusTwo, q[8..]);
            Assert.Equal(new uint[8], q[..8]);
            Assert.Equal(bigInt.one, r);
        }
    }
}
