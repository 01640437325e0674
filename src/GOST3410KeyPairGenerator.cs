/*
 * Generates a key pair from the given parameters and caches it in fields. Generate draws a random
 * private value x from the supplied PRNG with Q as the bound, then derives the public value
 * through GetPublicByPrivate. GetPrivate and GetPublic throw until Generate has run, and each
 * further Generate call replaces both keys.
 */
namespace Garrevik.Security.Core
{
    public sealed class GOST3410KeyPairGenerator
    {
        private GOST3410Params param;
        private GOST3410PrivateKey privateKey = null;
        private GOST3410PublicKey publicKey = null;

        private SecurePRNG prng;

        public GOST3410KeyPairGenerator(GOST3410Params param, SecurePRNG prng)
        {
            if (param == null)
            {
                throw new System.NullReferenceException("param is null");
            }
            this.prng = prng;
            this.param = param;
        }


        public void Generate()
        {
            uint[] max = this.param.GetInternalQ();

            // Both buffers are sized for 32 uint words, so Q and P must fit in 1024 bits.
            var bigInt = new BigInt(32); // 4*8=32
            var x = new uint[32];

            // Fills x with the private value, drawn from prng with Q (max) as the bound.
            bigInt.GetRandomNumber(prng, max, x);

            this.privateKey = new GOST3410PrivateKey(this.param, x);
            // The public key is computed from the private key just made, so the two always form a
            // matching pair.
            this.publicKey = GetPublicByPrivate(this.privateKey);
        }

        public GOST3410PrivateKey GetPrivate()
        {
            if (privateKey == null)
            {
                throw new System.InvalidOperationException("key pair were not generated");
            }

            return privateKey;
        }

        public GOST3410PublicKey GetPublic()
        {
            if (publicKey == null)
            {
                throw new System.InvalidOperationException("key pair were not generated");
            }

            return publicKey;
        }

        public GOST3410Params GetParams()
        {
            return param;
        }

        /// <summary>
        /// Static, so a public key can be recomputed from any private key without a generator
        /// instance.
        /// </summary>
        public static GOST3410PublicKey GetPublicByPrivate(GOST3410PrivateKey key)
        {
            //ВО КриптоПРО public key - > ключ верификации!!!!!!
            uint[] privateK = key.GetInternalX();
            GOST3410Params param = key.GetParams();

            // P from the key's own parameters becomes the modulus for the exponentiation.
            GFp mod = new GFp(param.GetInternalP());
            //ищем public key
            uint[] a = param.GetInternalA();

            // The output buffer is 32 words, matching the 1024-bit limit noted in Generate.
            uint[] publicK = new uint[32];

            // y = a^x mod p

            mod.ModPow(a, privateK, param.GetCombCompA(), null, null, null, publicK);

            return new GOST3410PublicKey(param, publicK);
        }
    }
}
