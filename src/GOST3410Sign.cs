/*
 * Produces and checks GOST R 34.10-94 signatures over hashes of up to 32 bytes. One instance is
 * switched between modes by InitSign or InitVerify; each sets its own key and clears the other,
 * and Sign and Verify check this to report the wrong mode. The GFp fields for p and q are rebuilt
 * only when the new key's parameters differ by value. Scratch arrays are allocated once in the
 * constructor and reused by every call on the instance.
 */
namespace Garrevik.Security.Core
{
	/// <summary>
	/// ГОСТ Р 34-10-94
	/// </summary>
	public sealed class GOST3410Sign
	{
		private SecurePRNG prng;
		private GOST3410Params param;
		private GFp gfp;
		private GFp gfq;
		private readonly byte[] rbytes, sbytes;
		private readonly uint[] r, s, h, k, z1, z2, res, v, u;
		private uint[] privateKey = null;
		private uint[] publicKey = null;
		private uint[][] publicKeyComp = null;

		/// <summary>
		/// Конструктор 
		/// </summary>
		public GOST3410Sign()
		{
			r = new uint[32];
			s = new uint[32];
			h = new uint[32];
			k = new uint[32];
			z1 = new uint[32];
			z2 = new uint[32];
			v = new uint[32];
			u = new uint[32];
			res = new uint[64];
			rbytes = new byte[32];
			sbytes = new byte[32];
		}

		/// <summary>
		/// Инициализация для подписывания сообщения
		/// </summary>
		public void InitSign(GOST3410PrivateKey privateKey, SecurePRNG prng)
		{
			// On the first call param is null, so Equals returns false and the fields are built.
			if (!privateKey.GetParams().Equals(this.param))
			{
				param = privateKey.GetParams();
				gfp = new GFp(param.GetInternalP());
				gfq = new GFp(param.GetInternalQ());
			}
			this.prng = prng;
			this.privateKey = privateKey.GetInternalX();
			this.publicKey = null;
			this.publicKeyComp = null;
		}

		/// <summary>
		/// Подписывает хэш
		/// </summary>
		public byte[] Sign(byte[] hash)
		{
			if (this.privateKey == null)
			{
				if (this.publicKey == null)
				{
					throw new System.InvalidOperationException("instance was not initialized");
				}
				throw new System.InvalidOperationException(
						"instance is initialized for verification of digital signature");
			}

			if (hash.Length > 32)
			{
				throw new System.ArgumentException("wrong hash length");
			}

			// The hash is reduced mod q, and a zero result is replaced by 1, the same as in
			// Verify.
			uint[] a = param.GetInternalA();
			BigInt bigInt = gfp.bigInt;
			Utils.FromByteArray(hash, res);
			gfq.Reduce(res, h);
			if (BigInt.Equals(h, bigInt.zero))
			{
				Utils.Copy(bigInt.one, h);
			}
			// The inner loop redraws k until r = (a^k mod p) mod q is nonzero, and the outer loop
			// repeats until s is nonzero. s = (r·x + k·h) mod q, and k is overwritten by k·h
			// because each pass draws a fresh k.
			do
			{
				do
				{
					bigInt.GetRandomNumber(prng, gfq.GetOrder(), k);
					gfp.ModPow(a, k, param.GetCombCompA(), null, null, null, r);
					Utils.Copy(r, res);
					bigInt.Divide(res, gfq.GetOrder(), null, r);
				} while (BigInt.Equals(r, bigInt.zero));
				gfq.Multiply(r, privateKey, s);
				gfq.Multiply(k, h, k);
				gfq.Add(s, k, s);
			} while (BigInt.Equals(s, bigInt.zero));
			// The signature is r followed by s, each written as 32 bytes.
			byte[] sign = new byte[64];
			Utils.ToByteArray(r, rbytes);
			Utils.ToByteArray(s, sbytes);
			System.Array.Copy(rbytes, 0, sign, 0, 32);
			System.Array.Copy(sbytes, 0, sign, 32, 32);
			return sign;
		}

		/// <summary>
		/// Инициализация для удостоверения подписи
		/// </summary>
		public void InitVerify(GOST3410PublicKey publicKey)
		{
			if (!publicKey.GetParams().Equals(this.param))
			{
				param = publicKey.GetParams();
				gfp = new GFp(param.GetInternalP());
				gfq = new GFp(param.GetInternalQ());
			}
			this.publicKey = publicKey.GetInternalY();
			this.publicKeyComp = publicKey.GetCombCompY();
			this.privateKey = null;
		}

		/// <summary>
		/// Удостверяет подпись
		/// </summary>
		public bool Verify(byte[] hash, byte[] sign)
		{
			if (this.publicKey == null)
			{
				if (this.privateKey == null)
				{
					throw new System.InvalidOperationException("instance was not initialized");
				}
				throw new System.InvalidOperationException(
					"instance is initialized for generation of digital signature");
			}

			if (hash.Length > 32)
			{
				throw new System.ArgumentException("wrong hash length");
			}

			if (sign.Length != 64)
			{
				throw new System.ArgumentException("wrong sign length");
			}

			uint[] a = param.GetInternalA();
			BigInt bigInt = gfp.bigInt;
			System.Array.Copy(sign, 0, rbytes, 0, 32);
			Utils.FromByteArray(rbytes, r);
			System.Array.Copy(sign, 32, sbytes, 0, 32);
			Utils.FromByteArray(sbytes, s);
			// If r or s falls outside 0 < value < q, the signature is invalid, so Verify returns
			// false rather than throwing.
			if (BigInt.Compare(r, gfq.GetOrder()) >= 0
				|| BigInt.Compare(s, gfq.GetOrder()) >= 0
				|| BigInt.Compare(r, bigInt.zero) <= 0
				|| BigInt.Compare(s, bigInt.zero) <= 0)
			{
				return false;
			}

			Utils.FromByteArray(hash, res);
			gfq.Reduce(res, h);
			if (BigInt.Equals(h, bigInt.zero))
			{
				Utils.Copy(bigInt.one, h);
			}
			// With v = h^-1 mod q, z1 = s·v and z2 = (q - r)·v. ModPow combines a^z1 and y^z2 mod
			// p, and that result reduced mod q must equal r.
			gfq.Invert(h, v);
			gfq.Subtract(gfq.GetOrder(), r, z2);
			gfq.Multiply(v, z2, z2);
			gfq.Multiply(v, s, z1);
			gfp.ModPow(a, z1, param.GetCombCompA(), publicKey, z2, publicKeyComp, u);
			Utils.Copy(u, res);
			bigInt.Divide(res, gfq.GetOrder(), null, u);
			return BigInt.Equals(u, r);
		}
	}
}
