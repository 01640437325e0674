/*
 * Checks elliptic-curve arithmetic on three curves: the RFC 5832 example with a = 7, and
 * CryptoPro-A and CryptoPro-C, which use different reductions. It covers membership, kP, the
 * combined mP + nQ, and comb tables that are built, exported and reloaded. It also checks the edge
 * scalars 0, the group order and the order minus one. Every value passes through W as eight words,
 * most significant first, and results land in a point the caller allocates.
 */
using System;
using Xunit;

namespace Garrevik.Security.Core.Tests
{
    public class CurveTests
    {
        // The example curve of RFC 5832: p = 2^255 + 431, a general a.
        const string P = "8000000000000000000000000000000000000000000000000000000000000431";
        const string B = "5FBFF498AA938CE739B8E022FBAFEF40563F6E6A3472FC2A514C0CE9DAE23B7E";
        const string Px = "2";
        const string Py = "08E2A8A0E65147D4BD6316030E16D19C85C97F0A9CA267122B96ABBCEA7E8FC8";
        const string Order = "8000000000000000000000000000000150FE8A1892976154C59CFC193ACCF5B3";
        /// <summary>
        /// The private scalar from the example; Q = D·P.
        /// </summary>
        const string D = "7A929ADE789BB9BE10ED359DD39A72C11B60961F49397EEE1D19CE9891EC3B28";
        const string Qx = "7F2B49E270DB6D90D8595BEC458B50C58585BA1D4E9B788F6689DBD8E56FD80B";
        const string Qy = "26F1B489D6701DD185C8413A977B3CBBAF64D1C593D26627DFFB101A87FF77DA";
        /// <summary>
        /// Scalars for the combined product: C = Z1·P + Z2·Q.
        /// </summary>
        const string Z1 = "5358F8FFB38F7C09ABC782A2DF2A3927DA4077D07205F763682F3A76C9019B4F";
        const string Z2 = "03221B4FBBF6D101074EC14AFAC2D4F7EFAC4CF9FEC1ED11BAE336D27D527665";
        const string Cx = "41AA28D2F1AB148280CD9ED56FEDA41974053554A42767B83AD043FD39DC0493";
        const string Cy = "489C375A9941A3049E33B34361DD204172AD98C3E5916DE27695D22A61FAE46E";

        static uint[] W(string hex)
        {
            // Pads to 64 hex digits, so short values such as "2" or "A6" become full 32-byte
            // numbers before they are split into 8 words.
            return Utils.FromByteArray(Convert.FromHexString(hex.PadLeft(64, '0')), 8);
        }

        static ECurve Curve(string p, string a, string b)
        {
            return new ECurve(new GOST3410ECParams(W(p), W(a), W(b)));
        }

        static ECPoint Point(string x, string y)
        {
            return new ECPoint(W(x), W(y));
        }

        static void AssertPoint(string x, string y, ECPoint r)
        {
            Assert.Equal(W(x), r.x);
            Assert.Equal(W(y), r.y);
        }

        static ECPoint Multiply(ECurve curve, ECPoint p, string k)
        {
            // Only a container for the output; Multiply overwrites both of its coordinates.
            ECPoint r = Point("0", "0");
            curve.Multiply(p, W(k), r);
            return r;
        }

        static ECPoint Multiply(ECurve curve, ECPoint p, string m, ECPoint q, string n)
        {
            ECPoint r = Point("0", "0");
            curve.Multiply(p, W(m), q, W(n), r);
            return r;
        }

        [Fact]
        public void IsOnCurveTellsCurvePointsFromOthers()
        {
            ECurve curve = Curve(P, "7", B);
            Assert.True(curve.IsOnCurve(Point(Px, Py)));
            Assert.True(curve.IsOnCurve(Point(Qx, Qy)));
            // Changes y's last digit from 8 to 9, which gives y + 1. That is not a root of the
            // curve equation for x = 2, so the check must return false.
            Assert.False(curve.IsOnCurve(Point(Px, Py.Substring(0, 63) + "9")));
        }

        [Fact]
        public void MultiplyGivesKPForEachReduction()
        {
            AssertPoint(Qx, Qy, Multiply(Curve(P, "7", B), Point(Px, Py), D));

            // CryptoPro-A of RFC 4357: p = 2^256 - c, a = -3.
            ECurve cryptoProA = Curve("FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD97",
                "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD94", "A6");
            // a is written as p - 3: ...FD97 - 3 = ...FD94.
            AssertPoint("FD21C21AB0DC84C154F3D218E9040BEE64FFF48BDFF814B232295B09D0DF72E4",
                "502D1AB5044DE8F0C4896298D6CF1533C48069F83AE321917D9470510BA18EE3",
                Multiply(cryptoProA, Point("1", "8D91E471E0989CDA27DF505A453F2B7635294F2DDF23E3B122ACC99C9E9F1E14"), D));

            // CryptoPro-C of RFC 4357: a p of no special form, reduced by Montgomery.
            ECurve cryptoProC = Curve("9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D759B",
                "9B9295A87CE47FE2F1D77AA4DA853BE3174BB48D438281B77EBD61C3E3E0C8DE", "805A");
            // Here too a is p - 3 (...759B - 3 = ...7598), and the base point has x = 0.
            AssertPoint("74259E68BD9E935FDFE55970A552E37C024BBC4E2B66E515AE0F7B2514014D60",
                "1E413218D5993054C20F955922A36F3EAD23E33EBB3E0EC9872E40CAF8D1E89E",
                Multiply(cryptoProC, Point("0", "41ECE55743711A8C3CBF3783CD08C0EE4D4DC440D4641A8F366E550DFDB3BB67"), D));
        }

        [Fact]
        public void MultiplyGivesMPPlusNQ()
        {
            AssertPoint(Cx, Cy, Multiply(Curve(P, "7", B), Point(Px, Py), Z1, Point(Qx, Qy), Z2));
        }

        [Fact]
        public void CombTablesGiveTheSameResults()
        {
            ECurve curve = Curve(P, "7", B);
            ECPoint p = Point(Px, Py);
            // Width 4 builds a comb table attached to p and returns it as bytes, and both kinds of
            // product must still match the plain results.
            byte[] table = curve.SetPrecomp(p, 4);
            AssertPoint(Qx, Qy, Multiply(curve, p, D));
            AssertPoint(Cx, Cy, Multiply(curve, p, Z1, Point(Qx, Qy), Z2));

            ECPoint loaded = Point(Px, Py);
            // Loading the exported bytes into a new point with the same coordinates must give the
            // same products without the table being rebuilt.
            curve.SetPrecomp(loaded, table);
            AssertPoint(Qx, Qy, Multiply(curve, loaded, D));
            AssertPoint(Cx, Cy, Multiply(curve, loaded, Z1, Point(Qx, Qy), Z2));

            // Width 0 returns an empty array and removes the table, after which multiplication
            // falls back to the path without a table.
            Assert.Empty(curve.SetPrecomp(p, 0));
            AssertPoint(Qx, Qy, Multiply(curve, p, D));
        }

        [Fact]
        public void ZeroAndTheGroupOrderGiveInfinityAndOrderMinusOneGivesMinusP()
        {
            ECurve curve = Curve(P, "7", B);
            ECPoint p = Point(Px, Py);
            // Scalars 0 and the order both give (0, 0), the form these results take for infinity.
            AssertPoint("0", "0", Multiply(curve, p, "0"));
            AssertPoint("0", "0", Multiply(curve, p, Order));
            // p - y, computed independently.
            AssertPoint(Px, "771D575F19AEB82B429CE9FCF1E92E637A3680F5635D98EDD469544315817469",
                Multiply(curve, p, Order.Substring(0, 63) + "2"));
        }
    }
}
