/*
 * Runs one 32-byte ASCII message through GOST 28147-89 in ECB, CFB and counter modes and through
 * its MAC, then decrypts each result back and prints it. It then generates a GOST3410 key pair,
 * signs a fixed 32-byte hash and verifies the signature. Each cipher object needs Init before
 * Crypt or Update, and the same instance is initialized again to switch direction or to restart
 * from the sync.
 */
using System;
using System.Text;
using Garrevik.Security.Core;

// The S-box is the caller's to supply; this is the CryptoPro-A set of RFC 4357.
byte[] sbox = Convert.FromHexString(
    "09060302080B01070A040E0F0C000D05" + "03070E09080A0F000502060C0B040D01" +
    "0E0406020B030D080C0F050A00070109" + "0E070A0C0D01030900020B040F080506" +
    "0B050109080D0F000E0402030C070A06" + "030A0D0C0102000B07050904080F0E06" +
    "010D0209070A0600080C04050F030B0E" + "0B0A0F05000C0E080602030901070D04");
// The constructor expands the 128-byte table into four byte-lookup tables, so this one object
// serves all four ciphers.
GOST28147CipherParams param = new GOST28147CipherParams(sbox);
// The key must be exactly 32 bytes; any other length throws ArgumentException.
GOST28147SecretKey key = new GOST28147SecretKey(
    Convert.FromHexString("000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F"));
byte[] sync = Convert.FromHexString("0102030405060708");
// Exactly 32 bytes, four whole 8-byte blocks, because ECB rejects a length that ends inside a
// block.
byte[] message = Encoding.ASCII.GetBytes("This is message, length=32 bytes");
byte[] cipher = new byte[32], plain = new byte[32];

GOST28147CipherECB ecb = new GOST28147CipherECB(param);
ecb.Init(GOST28147CipherECB.ENCRYPT, key);
ecb.Crypt(message, 0, cipher, 0, 32);
ecb.Init(GOST28147CipherECB.DECRYPT, key);
ecb.Crypt(cipher, 0, plain, 0, 32);
Console.WriteLine("ECB:     " + Convert.ToHexString(cipher) + " -> " + Encoding.ASCII.GetString(plain));

GOST28147CipherCFB cfb = new GOST28147CipherCFB(param);
cfb.Init(GOST28147CipherCFB.ENCRYPT, key, sync);
cfb.Crypt(message, 0, cipher, 0, 32);
cfb.Init(GOST28147CipherCFB.DECRYPT, key, sync);
cfb.Crypt(cipher, 0, plain, 0, 32);
Console.WriteLine("CFB:     " + Convert.ToHexString(cipher) + " -> " + Encoding.ASCII.GetString(plain));

GOST28147CipherCTR ctr = new GOST28147CipherCTR(param);
// Counter mode takes no direction, so a second Init with the same sync restarts the same
// keystream, and that keystream turns the ciphertext back into the message.
ctr.Init(key, sync);
ctr.Crypt(message, 0, cipher, 0, 32);
ctr.Init(key, sync);
ctr.Crypt(cipher, 0, plain, 0, 32);
Console.WriteLine("Counter: " + Convert.ToHexString(cipher) + " -> " + Encoding.ASCII.GetString(plain));

GOST28147CipherMAC mac = new GOST28147CipherMAC(param);
mac.Init(key);
mac.Update(message, 0, 32);
Console.WriteLine("MAC:     " + Convert.ToHexString(mac.DoFinal()));

SecurePRNG prng = new SecurePRNG();
GOST3410KeyPairGenerator generator = new GOST3410KeyPairGenerator(GOST3410Params.DEFAULT_1, prng);
// Generate must run before GetPrivate or GetPublic, which otherwise throw
// InvalidOperationException.
generator.Generate();
byte[] hash = Convert.FromHexString("AB530A13E45914982B79F9B7E3FBA994CFD1F3FB22F71CEA1AFBF02B460C6D1D");
GOST3410Sign signer = new GOST3410Sign();
signer.InitSign(generator.GetPrivate(), prng);
byte[] signature = signer.Sign(hash);
Console.WriteLine("Public key: " + Convert.ToHexString(generator.GetPublic().GetY()));
Console.WriteLine("Signature:  " + Convert.ToHexString(signature));
signer.InitVerify(generator.GetPublic());
Console.WriteLine("Verified:   " + signer.Verify(hash, signature));
