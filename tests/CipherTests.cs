/*
 * Checks the GOST 28147-89 ciphers against fixed vectors for one S-box, key and sync: ECB, CFB and
 * counter ciphertexts and MACs over 32, 29 and 5 bytes. Each mode must give the same bytes when
 * the data arrives in uneven pieces or is written over its own input. MAC state must restart after
 * DoFinal. NextSync must hand over the counter state, and N2 must wrap modulo 2^32 - 1. The last
 * test maps each misuse to the exception it throws. The helpers build a freshly initialized cipher
 * on every call, so no test inherits keystream or chaining state from another.
 */
using System;
using System.Text;
using Xunit;

namespace Garrevik.Security.Core.Tests
{
    public class CipherTests
    {
        // CryptoPro-A S-box of RFC 4357, row 0 first.
        internal static readonly byte[] SBox = Convert.FromHexString(
            "09060302080B01070A040E0F0C000D05" + "03070E09080A0F000502060C0B040D01" +
            "0E0406020B030D080C0F050A00070109" + "0E070A0C0D01030900020B040F080506" +
            "0B050109080D0F000E0402030C070A06" + "030A0D0C0102000B07050904080F0E06" +
            "010D0209070A0600080C04050F030B0E" + "0B0A0F05000C0E080602030901070D04");

        static readonly GOST28147CipherParams Params = new GOST28147CipherParams(SBox);
        static readonly GOST28147SecretKey Key = new GOST28147SecretKey(
            Convert.FromHexString("000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F"));
        static readonly byte[] Sync = Convert.FromHexString("0102030405060708");
        /// <summary>
        /// 32 ASCII bytes, four whole blocks, so ECB can take it as it is and the MAC tests can
        /// stop at 29 or 5 bytes inside it.
        /// </summary>
        static readonly byte[] Plain = Encoding.ASCII.GetBytes("This is message, length=32 bytes");

        /// <summary>
        /// The expected ciphertexts of Plain under Key, and under Sync for CFB and counter mode.
        /// </summary>
        const string EcbVector = "B510A4F2E16CEC30AE56BE2301C579E2A2EDAC223F96910AB7B24944E1AF9798";
        const string CfbVector = "73A2FC0C444FD2C4A8EACBB8892B15935A2125C712FC2B02A6ADDBFF864EF472";
        const string CtrVector = "BFE6262E5A237AEFDB8651BE3678FD7B13A2A7F51C361DC1220FFB5CFC184295";

        /// <summary>
        /// The pieces sum to 32, and every cut falls inside a block (after 5, 18 and 32 - 14 =
        /// 18... bytes 5 and 18), so CFB and counter mode must carry a partly used block across
        /// calls.
        /// </summary>
        static readonly int[] Pieces = { 5, 13, 14 };

        static byte[] Ecb(int mode, byte[] src)
        {
            GOST28147CipherECB ecb = new GOST28147CipherECB(Params);
            ecb.Init(mode, Key);
            byte[] dst = new byte[src.Length];
            ecb.Crypt(src, 0, dst, 0, src.Length);
            return dst;
        }

        static GOST28147CipherCFB Cfb(int mode)
        {
            GOST28147CipherCFB cfb = new GOST28147CipherCFB(Params);
            cfb.Init(mode, Key, Sync);
            return cfb;
        }

        static GOST28147CipherCTR Ctr(byte[] sync)
        {
            GOST28147CipherCTR ctr = new GOST28147CipherCTR(Params);
            ctr.Init(Key, sync);
            return ctr;
        }

        // Runs crypt over src in the given pieces, into a new array or, with inPlace, over a copy
        // of src itself.
        static byte[] InPieces(Action<byte[], int, byte[], int, int> crypt, byte[] src, int[] pieces, bool inPlace)
        {
            // Cloning keeps the shared Plain array from being overwritten when inPlace makes
            // source and destination the same buffer.
            byte[] buf = (byte[])src.Clone();
            // With inPlace, each piece is read and written at the same offset of one array, which
            // is the only same-array layout the ciphers accept.
            byte[] dst = inPlace ? buf : new byte[src.Length];
            int off = 0;
            foreach (int len in pieces)
            {
                crypt(buf, off, dst, off, len);
                off += len;
            }
            return dst;
        }

        static string Mac(GOST28147CipherMAC mac, int len, int[] pieces)
        {
            int off = 0;
            foreach (int piece in pieces)
            {
                mac.Update(Plain, off, piece);
                off += piece;
            }
            // Feeds whatever the pieces left of the first len bytes. With no pieces, the whole
            // prefix goes in one call, so the piecewise test can compare against that result.
            mac.Update(Plain, off, len - off);
            return Convert.ToHexString(mac.DoFinal());
        }

        [Fact]
        public void EcbEncryptsToVectorAndDecryptsBack()
        {
            byte[] cipher = Ecb(GOST28147CipherECB.ENCRYPT, Plain);
            Assert.Equal(EcbVector, Convert.ToHexString(cipher));
            Assert.Equal(Plain, Ecb(GOST28147CipherECB.DECRYPT, cipher));
        }

        [Fact]
        public void CfbEncryptsToVectorAndDecryptsBack()
        {
            byte[] cipher = new byte[32], plain = new byte[32];
            Cfb(GOST28147CipherCFB.ENCRYPT).Crypt(Plain, 0, cipher, 0, 32);
            Assert.Equal(CfbVector, Convert.ToHexString(cipher));
            Cfb(GOST28147CipherCFB.DECRYPT).Crypt(cipher, 0, plain, 0, 32);
            Assert.Equal(Plain, plain);
        }

        [Fact]
        public void CounterEncryptsToVectorAndRunsBack()
        {
            byte[] cipher = new byte[32], plain = new byte[32];
            Ctr(Sync).Crypt(Plain, 0, cipher, 0, 32);
            Assert.Equal(CtrVector, Convert.ToHexString(cipher));
            Ctr(Sync).Crypt(cipher, 0, plain, 0, 32);
            Assert.Equal(Plain, plain);
        }

        [Fact]
        public void MacGivesVectorsForWholeAndPartialBlocks()
        {
            GOST28147CipherMAC mac = new GOST28147CipherMAC(Params);
            mac.Init(Key);
            // The same instance is reused across these three lengths without a new Init, so each
            // result also depends on DoFinal resetting the running value.
            Assert.Equal("BDE344B8", Mac(mac, 32, new int[0]));
            Assert.Equal("3527A2E0", Mac(mac, 29, new int[0]));
            Assert.Equal("9BA2E04F", Mac(mac, 5, new int[0]));
        }

        [Fact]
        public void StreamModesGiveTheSameBytesInPiecesAndInPlace()
        {
            byte[] cfbCipher = Convert.FromHexString(CfbVector);
            foreach (bool inPlace in new[] { false, true })
            {
                // CFB decryption is run separately because its feedback uses ciphertext bytes,
                // unlike counter mode, which is symmetric and needs only the encrypt check.
                Assert.Equal(cfbCipher, InPieces(Cfb(GOST28147CipherCFB.ENCRYPT).Crypt, Plain, Pieces, inPlace));
                Assert.Equal(Plain, InPieces(Cfb(GOST28147CipherCFB.DECRYPT).Crypt, cfbCipher, Pieces, inPlace));
                Assert.Equal(Convert.FromHexString(CtrVector), InPieces(Ctr(Sync).Crypt, Plain, Pieces, inPlace));
            }
        }

        static GOST28147CipherECB EcbDecrypt()
        {
            GOST28147CipherECB ecb = new GOST28147CipherECB(Params);
            ecb.Init(GOST28147CipherECB.DECRYPT, Key);
            return ecb;
        }

        [Fact]
        public void MacInPiecesMatchesAndDoFinalStartsAfresh()
        {
            GOST28147CipherMAC mac = new GOST28147CipherMAC(Params);
            mac.Init(Key);
            // Pieces of 3, 7 and 9 add to 19, so the remaining 10 bytes complete the 29. Block
            // boundaries fall inside pieces, so Update must buffer partial blocks.
            Assert.Equal("3527A2E0", Mac(mac, 29, new[] { 3, 7, 9 }));
            Assert.Equal("BDE344B8", Mac(mac, 32, new[] { 5, 13 }));
            Assert.Equal("9BA2E04F", Mac(mac, 5, new[] { 1, 1 }));
        }

        [Fact]
        public void CounterContinuesAfterNextSyncAsANewInstanceWithThatSync()
        {
            GOST28147CipherCTR ctr = Ctr(Sync);
            byte[] first = new byte[13], rest = new byte[19], fresh = new byte[19];
            ctr.Crypt(Plain, 0, first, 0, 13);
            // Taken after 13 bytes, in the middle of the second block. The next 19 bytes must
            // match a new instance started from the returned sync.
            byte[] next = ctr.NextSync();
            ctr.Crypt(Plain, 13, rest, 0, 19);
            Ctr(next).Crypt(Plain, 13, fresh, 0, 19);
            Assert.Equal(fresh, rest);
        }

        [Fact]
        public void CounterN2CountsModulo2To32Minus1()
        {
            // The counter starts from the encrypted sync, so the sync that ECB decryption makes of
            // (x, FFFFFFFF) starts it at that block.
            byte[] block = Convert.FromHexString("78563412FFFFFFFF");
            byte[] gamma = new byte[8];
            // Encrypting zero bytes makes the output equal to the gamma itself, since each output
            // byte is the gamma byte XOR 0.
            Ctr(Ecb(GOST28147CipherECB.DECRYPT, block)).Crypt(new byte[8], 0, gamma, 0, 8);
            // x + 01010101 = 13355779 and N2 = 0 + 01010104, little-endian.
            Assert.Equal(Ecb(GOST28147CipherECB.ENCRYPT, Convert.FromHexString("7957351304010101")), gamma);
        }

        [Fact]
        public void ErrorPathsThrow()
        {
            byte[] buf = new byte[16];
            // Each cipher built without Init rejects Crypt or Update with
            // InvalidOperationException rather than ArgumentException.
            Assert.Throws<InvalidOperationException>(() => new GOST28147CipherECB(Params).Crypt(buf, 0, buf, 0, 8));
            Assert.Throws<InvalidOperationException>(() => new GOST28147CipherCFB(Params).Crypt(buf, 0, buf, 0, 8));
            Assert.Throws<InvalidOperationException>(() => new GOST28147CipherCTR(Params).Crypt(buf, 0, buf, 0, 8));
            Assert.Throws<InvalidOperationException>(() => new GOST28147CipherMAC(Params).Update(buf, 0, 8));

            // A length of 7 ends inside a block, which ECB cannot process.
            Assert.Throws<ArgumentException>(() => EcbDecrypt().Crypt(buf, 0, buf, 0, 7));
            Assert.Throws<ArgumentException>(() => new GOST28147CipherECB(Params).Init(2, Key));
            Assert.Throws<ArgumentException>(() => new GOST28147CipherCFB(Params).Init(2, Key, Sync));
            // A sync must be 8 bytes; 7 here and 9 in the next line both throw.
            Assert.Throws<ArgumentException>(() => new GOST28147CipherCFB(Params).Init(0, Key, new byte[7]));
            Assert.Throws<ArgumentException>(() => new GOST28147CipherCTR(Params).Init(Key, new byte[9]));

            // Source and destination are the same array at different offsets. Even though 0..7 and
            // 8..15 do not overlap, the call is rejected, and the next two lines check the same
            // for the stream modes.
            Assert.Throws<ArgumentException>(() => EcbDecrypt().Crypt(buf, 0, buf, 8, 8));
            Assert.Throws<ArgumentException>(() => Cfb(0).Crypt(buf, 0, buf, 1, 8));
            Assert.Throws<ArgumentException>(() => Ctr(Sync).Crypt(buf, 0, buf, 1, 8));

            Assert.Throws<ArgumentException>(() => new GOST28147SecretKey(new byte[31]));
            // The key must be exactly 32 bytes and the S-box exactly 128.
            Assert.Throws<ArgumentException>(() => new GOST28147CipherParams(new byte[127]));
        }
    }
}
