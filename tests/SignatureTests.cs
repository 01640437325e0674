/*
 * Checks the GOST3410 discrete-log signature classes. It covers fixed and new parameter sets from
 * GetParams, including concurrent caching and the rejection of bad sets. It checks y = a^x mod p
 * against BigInteger.ModPow, a known verify vector, sign-then-verify round trips, precomputed
 * tables, key range limits and the Init state rules. Signatures use fresh randomness from the
 * shared Prng, so apart from the fixed vector, tests can only check that a signature verifies. The
 * precomputation test changes DEFAULT_1 itself and clears it again in a finally block.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garrevik.Security.Core.Tests
{
    // One class, so that the tests that change the shared parameter sets run one at a time.
    public class SignatureTests
    {
        const string P1 = "EE8172AE8996608FB69359B89EB82A69854510E2977A4D63BC97322CE5DC3386EA0A12B343E9190F23177539845839786BB0C345D165976EF2195EC9B1C379E3";
        const string Q1 = "98915E7EC8265EDFCDA31E88F24809DDB064BDC7285DD50D7289F0AC6F49DD2D";
        const string A1 = "9E96031500C8774A869582D4AFDE2127AFAD2538B4B6270A6F7C8837B50D50F206755984A49E509304D648BE2AB5AAB18EBE2CD46AC3D8495B142AA6CE23E21C";
        const string X = "167EAD4E6B274A9D82F1CFCBFA8C1A81AEB7F63BE5F9966676820D13CF269273";
        const string Y = "028FC47084E674935707E851EDD31AD135B384358BDA2D2E0D0DB0D3A7FBB571EA67FA7A84D432943F895AED1128B72D2A34F9859CAE35AFD5B5D2FF30B024AF";
        const string Hash = "AB530A13E45914982B79F9B7E3FBA994CFD1F3FB22F71CEA1AFBF02B460C6D1D";
        /// <summary>
        /// 64 bytes: r in the first 32 and s in the last 32, each big-endian, as the zeroR and bigS
        /// cases below rely on.
        /// </summary>
        const string Signature = "09010E2E416BBEF566302D1D83938DF4CC2D96868C279496738E68C9E08C612C" +
            "256FABB032E4CD6726AFFB799C8585A5EC237F4AB3B114A17C3F10D684B59B70";

        // A valid set that is not one of the fixed ten.
        const string NewP = "FAEC3764C24B32A7F86244C2A0F13A75CDB876808E7721A3E0EE5A9EA0DD67AC2A8322089DB60140F058956B031576B7830680D19884E8E9886A1E7B363A33AB";
        const string NewQ = "931C6CD4E7FB2F97F7922532A5A17B15BB962A03C1E9F199C03A8A1C8083EAA3";
        const string NewA = "094383F51396654A3B1E8A592D3123E19BDBDE12D55A5F34D2C12FC73087AB32B5CC608EFF76647F7066239FD2FB32F4DD259B5B4D0DE4EDDEDAE6EDA5500BB2";

        // A valid set whose q has 255 bits, generated with python3: q prime, p = kq + 1 prime,
        // a = 2^((p - 1)/q) mod p.
        const string P255 = "80D9B5A8366D2D00117BE4E2749BD19528A3262C6A0783B6EDBDDE8E7AE991E5B56ED5D846FA1D00699DE5199B4A755DD6E38C3FAA02629F5062A5436B6F625F";
        const string Q255 = "6401AA230D084397FB26EC119AE424132EE3090E72266D63553741CE36BE4D27";
        const string A255 = "73A6E6252B9DAF8BE8EB11A5F2DECFF955DE34CE3FE4D392B55A09A6FAEBAA8F8FF04E0843C38434EB7EB90F8BE8BB169F1E0D1DD7D44DD26A395A296F2D6073";

        static readonly SecurePRNG Prng = new SecurePRNG();

        static byte[] Hex(string s)
        {
            return Convert.FromHexString(s);
        }

        static BigInteger Num(byte[] b)
        {
            // Reads the bytes as an unsigned big-endian number, which is the byte order the key
            // and parameter getters use.
            return new BigInteger(b, true, true);
        }

        static GOST3410PublicKey PublicKey()
        {
            return new GOST3410PublicKey(GOST3410Params.DEFAULT_1, Hex(Y));
        }

        static bool Verify(GOST3410PublicKey key, byte[] hash, byte[] signature)
        {
            GOST3410Sign verifier = new GOST3410Sign();
            verifier.InitVerify(key);
            return verifier.Verify(hash, signature);
        }

        static byte[] Sign(GOST3410PrivateKey key, byte[] hash)
        {
            GOST3410Sign signer = new GOST3410Sign();
            signer.InitSign(key, Prng);
            return signer.Sign(hash);
        }

        /// <summary>
        /// Uses a fresh random key pair and signature, so the only checkable property is that
        /// verification accepts what signing produced.
        /// </summary>
        static void AssertSignsAndVerifies(GOST3410Params param)
        {
            GOST3410KeyPairGenerator generator = new GOST3410KeyPairGenerator(param, Prng);
            generator.Generate();
            byte[] hash = Hex(Hash);
            Assert.True(Verify(generator.GetPublic(), hash, Sign(generator.GetPrivate(), hash)));
        }

        /// <summary>
        /// A null message accepts any ArgumentException; otherwise the text must match exactly, to
        /// pin down which check failed.
        /// </summary>
        static void AssertRejected(string message, string p, string q, string a)
        {
            ArgumentException e = Assert.Throws<ArgumentException>(() => GOST3410Params.GetParams(Hex(p), Hex(q), Hex(a)));
            if (message != null)
            {
                Assert.Equal(message, e.Message);
            }
        }

        [Fact]
        public void GetParamsReturnsTheFixedSetOrCachesAValidNewOne()
        {
            GOST3410Params d1 = GOST3410Params.DEFAULT_1;
            Assert.Equal(P1, Convert.ToHexString(d1.GetP()));
            Assert.Equal(Q1, Convert.ToHexString(d1.GetQ()));
            Assert.Equal(A1, Convert.ToHexString(d1.GetA()));
            // Passing the fixed set's own bytes back to GetParams returns the existing DEFAULT_1
            // instance, not a new equal one.
            Assert.Same(d1, GOST3410Params.GetParams(d1.GetP(), d1.GetQ(), d1.GetA()));

            GOST3410Params param = GOST3410Params.GetParams(Hex(NewP), Hex(NewQ), Hex(NewA));
            Assert.Equal(NewA, Convert.ToHexString(param.GetA()));
            AssertSignsAndVerifies(param);
            // A second request for the same new set returns the cached instance.
            Assert.Same(param, GOST3410Params.GetParams(Hex(NewP), Hex(NewQ), Hex(NewA)));

            // Threads that miss the cache for one new set at once all get the one stored
            // instance. OtherA = 2^((p - 1)/q) mod p, computed with python3.
            const string OtherA = "090FFF039BD1FEA61CE6D99A32CCC448FDABF25B691FE22334BF7EE8C5F0E4E5440BAD0673C59BB058D7913816193B37D4F79386906CCB28B98A833D569132D9";
            Task<GOST3410Params>[] tasks = new Task<GOST3410Params>[8];
            using (Barrier start = new Barrier(tasks.Length))
            {
                for (int i = 0; i < tasks.Length; i++)
                {
                    // LongRunning asks for a dedicated thread per task, so all eight can be
                    // waiting at the barrier at once instead of queuing for pool threads.
                    tasks[i] = Task.Factory.StartNew(() =>
                    {
                        start.SignalAndWait();
                        // OtherA differs from NewA, so this set is not in the cache yet, and every
                        // task misses it at the same moment.
                        return GOST3410Params.GetParams(Hex(NewP), Hex(NewQ), Hex(OtherA));
                    }, TaskCreationOptions.LongRunning);
                }
                Task.WaitAll(tasks);
            }
            Assert.All(tasks, task => Assert.Same(tasks[0].Result, task.Result));
        }

        [Fact]
        public void ASetWhoseQHas255BitsSignsAndVerifies()
        {
            // Verify inverts the hash mod q, which must not assume that q fills its top word.
            AssertSignsAndVerifies(GOST3410Params.GetParams(Hex(P255), Hex(Q255), Hex(A255)));
        }

        [Fact]
        public void GeneratedPublicKeyIsAToThePrivateKey()
        {
            GOST3410KeyPairGenerator generator = new GOST3410KeyPairGenerator(GOST3410Params.DEFAULT_1, Prng);
            generator.Generate();
            BigInteger x = Num(generator.GetPrivate().GetX());
            // The public key must equal a^x mod p, computed independently with BigInteger.
            Assert.Equal(BigInteger.ModPow(Num(Hex(A1)), x, Num(Hex(P1))), Num(generator.GetPublic().GetY()));
            Assert.True(generator.GetPublic().Validate());
        }

        [Fact]
        public void PublicKeyByPrivateKeyFromBytesIsY()
        {
            GOST3410PrivateKey key = new GOST3410PrivateKey(GOST3410Params.DEFAULT_1, Hex(X));
            Assert.Equal(Y, Convert.ToHexString(GOST3410KeyPairGenerator.GetPublicByPrivate(key).GetY()));
        }

        [Fact]
        public void VerifyAcceptsTheVectorAndRejectsAnotherHash()
        {
            byte[] hash = Hex(Hash);
            Assert.True(Verify(PublicKey(), hash, Hex(Signature)));
            // Flips the lowest bit of the hash, which must be enough to make the vector signature
            // fail.
            hash[31] ^= 1;
            Assert.False(Verify(PublicKey(), hash, Hex(Signature)));
        }

        [Fact]
        public void SignThenVerifyOn512And1024BitModuli()
        {
            AssertSignsAndVerifies(GOST3410Params.DEFAULT_1);
            AssertSignsAndVerifies(GOST3410Params.DEFAULT_2);
        }

        [Fact]
        public void PrecomputedTablesGiveTheSameResults()
        {
            GOST3410Params param = GOST3410Params.DEFAULT_1;
            GOST3410PrivateKey privateKey = new GOST3410PrivateKey(param, Hex(X));
            byte[] hash = Hex(Hash);
            try
            {
                // The inner call builds a width-4 table for the shared parameters and returns its
                // bytes; the outer call loads those bytes straight back.
                param.SetOptLevel(param.SetOptLevel(4));
                GOST3410PublicKey key = PublicKey();
                // A separate width-3 table for this public key, returned so it can be loaded into
                // another key object.
                byte[] table = key.SetOptLevel(3);
                Assert.True(Verify(key, hash, Sign(privateKey, hash)));
                Assert.True(Verify(key, hash, Hex(Signature)));

                GOST3410PublicKey loaded = PublicKey();
                loaded.SetOptLevel(table);
                Assert.True(Verify(loaded, hash, Hex(Signature)));
                // Flips the top bit of the hash, so verification must fail through the loaded
                // table too.
                hash[0] ^= 0x80;
                Assert.False(Verify(loaded, hash, Hex(Signature)));
            }
            finally
            {
                // Width 0 returns an empty array and drops the table from DEFAULT_1, which the
                // other tests also use.
                Assert.Empty(param.SetOptLevel(0));
            }
        }

        [Fact]
        public void GetParamsRejectsInvalidSets()
        {
            // p is rebuilt as two copies of NewP around four zero bytes, 132 bytes in all, and
            // must be rejected for its length.
            AssertRejected(null, NewP + "00000000" + NewP, NewQ, NewA);
            // Four trailing zero bytes make q 36 bytes long, equal to NewQ·2^32.
            AssertRejected(null, NewP, NewQ + "00000000", NewA);
            // A leading 01000000 makes a 68 bytes, longer than p.
            AssertRejected(null, NewP, NewQ, "01000000" + NewA);
            // NewP + 2 is still odd, so it passes any parity check, but the primality test must
            // reject it.
            string pPlus2 = Convert.ToHexString((Num(Hex(NewP)) + 2).ToByteArray(true, true));
            AssertRejected("parameter p is not prime", pPlus2, NewQ, NewA);
            // a = 2 keeps the lengths valid, but 2^q mod p is not 1.
            AssertRejected("condition a^q (mod p) = 1 is not met", NewP, NewQ, "02");
            // Q1 is a valid prime from DEFAULT_1, but it does not divide NewP - 1.
            AssertRejected("parameter q doesn't divide p - 1", NewP, Q1, NewA);
        }

        [Fact]
        public void KeysOutOfRangeAreRejected()
        {
            GOST3410Params param = GOST3410Params.DEFAULT_1;
            // The private key must lie in 1..q - 1, so both 0 and q are rejected.
            Assert.Throws<ArgumentException>(() => new GOST3410PrivateKey(param, new byte[32]));
            Assert.Throws<ArgumentException>(() => new GOST3410PrivateKey(param, Hex(Q1)));
            // y = 1 and y = p are both outside the range the constructor accepts.
            Assert.Throws<ArgumentException>(() => new GOST3410PublicKey(param, new byte[] { 1 }));
            Assert.Throws<ArgumentException>(() => new GOST3410PublicKey(param, Hex(P1)));
            // y = 2 passes the constructor, but Validate still reports it invalid.
            Assert.False(new GOST3410PublicKey(param, new byte[] { 2 }).Validate());
        }

        [Fact]
        public void SignAndVerifyCheckTheirStateAndInputs()
        {
            GOST3410PrivateKey privateKey = new GOST3410PrivateKey(GOST3410Params.DEFAULT_1, Hex(X));
            byte[] hash = Hex(Hash);
            GOST3410Sign sign = new GOST3410Sign();
            // A new signer has no key, so Sign throws InvalidOperationException. After InitVerify,
            // Sign still throws, and after InitSign, Verify does.
            Assert.Throws<InvalidOperationException>(() => sign.Sign(hash));
            sign.InitVerify(PublicKey());
            Assert.Throws<InvalidOperationException>(() => sign.Sign(hash));
            // The hash must be at most 32 bytes and the signature exactly 64; both are argument
            // errors, not a false result.
            Assert.Throws<ArgumentException>(() => sign.Verify(new byte[33], Hex(Signature)));
            Assert.Throws<ArgumentException>(() => sign.Verify(hash, new byte[63]));
            sign.InitSign(privateKey, Prng);
            Assert.Throws<InvalidOperationException>(() => sign.Verify(hash, Hex(Signature)));
            Assert.Throws<ArgumentException>(() => sign.Sign(new byte[33]));

            byte[] zeroR = Hex(Signature), bigS = Hex(Signature);
            Array.Clear(zeroR, 0, 32);
            Array.Copy(Hex(Q1), 0, bigS, 32, 32);
            // A signature with r = 0 or with s = q is out of range, and Verify returns false for
            // it rather than throwing.
            Assert.False(Verify(PublicKey(), hash, zeroR));
            Assert.False(Verify(PublicKey(), hash, bigS));

            // A hash of q is 0 mod q, which both sides take as 1.
            Assert.True(Verify(PublicKey(), new byte[] { 1 }, Sign(privateKey, Hex(Q1))));
        }

        [Fact]
        public void KeyPairAndOptLevelMisuseThrows()
        {
            GOST3410KeyPairGenerator generator = new GOST3410KeyPairGenerator(GOST3410Params.DEFAULT_1, Prng);
            Assert.Throws<InvalidOperationException>(() => generator.GetPrivate());
            Assert.Throws<InvalidOperationException>(() => generator.GetPublic());
            Assert.Throws<ArgumentException>(() => GOST3410Params.DEFAULT_1.SetOptLevel(9));
            Assert.Throws<ArgumentException>(() => PublicKey().SetOptLevel(-1));
        }
    }
}
