/*
 * Arithmetic modulo a prime p, with numbers held as big-endian arrays of 32-bit words (index 0 is
 * most significant). The constructor chooses a reduction method from the shape of p. Two special
 * forms of 8-word p get dedicated folding routines, other moduli use long division, and a division
 * instance also builds a second instance in Montgomery form that carries its exponentiations.
 * Multiply and Square form a double-width product, using unrolled routines when p has eight words,
 * and pass it to Reduce. ModPow, Invert, SquareRoot and the precomputation helpers are built on
 * these. Most methods work in preallocated instance buffers, so calls on one instance must not
 * overlap.
 */
using System;

namespace Garrevik.Security.Core
{
	internal sealed partial class GFp
	{
		/// <summary>
		/// Exponent length the comb tables are laid out for: SetCombPrecomp and ModPow both take
		/// the column count d = ceil(256 / w), so the comb path covers exponents up to 256 bits.
		/// </summary>
		private static readonly int COMB_POW_BITLEN = 256;

		private static readonly ulong LONG_MASK = 0xffffffffL;

		/// <summary>
		/// Limb mask for MultKaratsuba256, which cuts each 256-bit operand into nine 29-bit limbs
		/// (9 · 29 = 261 bits).
		/// </summary>
		private static readonly ulong MASK_29_BIT = 0x1FFFFFFFul;

		/// <summary>
		/// GetWinBlocks emits odd digits below 2^5, so each window table holds 2^(5-1) = 16 odd
		/// powers.
		/// </summary>
		private static readonly int WINDOW_WIDTH = 5;

		private const int DIVISION = 1;

		private const int MONTGOMERY = 2;

		/// <summary>
		/// Chosen for p = 2^256 − c, where c fits in one word; 2^256 ≡ c folds the high half onto
		/// the low half.
		/// </summary>
		private const int CRANDALL_2KMC = 3;

		/// <summary>
		/// Chosen for p = 2^255 + c/2; then 2^256 = 2p − c ≡ −c, so the high half is subtracted
		/// after multiplying by c.
		/// </summary>
		private const int CRANDALL_2KPC = 4;

		public readonly BigInt bigInt;

		/// <summary>
		/// Modulus, big-endian: p[lastIdx] is the least significant word, so p[lastIdx] &amp; 3 is
		/// p mod 4.
		/// </summary>
		private readonly uint[] p;

		public readonly uint[] zero;

		/// <summary>
		/// one and two are stored in the internal domain (R mod p and 2R mod p under MONTGOMERY,
		/// plain values otherwise), so they can be mixed directly with operands of this instance.
		/// </summary>
		public readonly uint[] one;

		public readonly uint[] two;

		private readonly int n;

		/// <summary>
		/// n minus Utils.WordLength(p); ReduceMontgomery and ToInternalDomain work with the
		/// remaining m = n − pOffset words, so R = 2^(32·m).
		/// </summary>
		private readonly int pOffset;

		private readonly int lastIdx;

		private int reductionType;

		/// <summary>
		/// For CRANDALL_2KMC, p = 2^256 − crandallConst; for CRANDALL_2KPC, p = 2^255 +
		/// crandallConst/2.
		/// </summary>
		private uint crandallConst;

		/// <summary>
		/// −p^(−1) mod 2^32; adding u·p with u = word·montgomeryConst clears the lowest word of the
		/// accumulator.
		/// </summary>
		private uint montgomeryConst;

		/// <summary>
		/// Under MONTGOMERY this is R^2 mod p; otherwise it is the inverse of 2^BitLength(p) mod p.
		/// Invert uses it to remove the power of two its loop leaves in the result.
		/// </summary>
		private readonly uint[] invConst;

		/// <summary>
		/// Double-width product buffers shared by Multiply and Square, which reduce them straight
		/// into r.
		/// </summary>
		private readonly uint[] dtMult;

		private readonly uint[] dtSqr;

		private readonly uint[] aIPow;

		private readonly uint[] yIPow;

		private readonly uint[] tPow;

		private readonly uint[] powICombPrec;

		private readonly uint[] sqrWinPrec;

		private readonly uint[] dtToDom;

		/// <summary>
		/// 2n+1 words: one spare word above the 2n-word product takes the top carry of
		/// ReduceMontgomery.
		/// </summary>
		private readonly uint[] aRmt;

		/// <summary>
		/// Scratch for BinaryInvert; Invert has its own set below, because BinaryInvert runs in the
		/// constructor and must not share buffers with Invert.
		/// </summary>
		private readonly uint[] uBinInv;

		private readonly uint[] vBinInv;

		private readonly uint[] x1BinInv;

		private readonly uint[] x2BinInv;

		private readonly uint[] uInv;

		private readonly uint[] vInv;

		private readonly uint[] x1Inv;

		private readonly uint[] x2Inv;

		/// <summary>
		/// Scratch for SquareRoot; t4Sqrt is reused for p − 1 after rV is no longer needed.
		/// </summary>
		private readonly uint[] t1Sqrt;

		private readonly uint[] t2Sqrt;

		private readonly uint[] t3Sqrt;

		private readonly uint[] t4Sqrt;

		private readonly uint[] t5Sqrt;

		private readonly uint[] q0Lucas;

		private readonly uint[] q1Lucas;

		private readonly uint[] v0Lucas;

		private readonly uint[] v1Lucas;

		private readonly uint[] tLucas;

		/// <summary>
		/// Holds a, a^3, a^5, …, a^31; winCompA[0] is a itself, which ModPow compares against the
		/// next base to skip rebuilding the table.
		/// </summary>
		private readonly uint[][] winCompA;

		/// <summary>
		/// One slot per exponent bit (32·n), filled by GetWinBlocks with the odd digit that starts
		/// at that bit.
		/// </summary>
		private readonly uint[] winBlocksA;

		private readonly uint[][] winCompY;

		private readonly uint[] winBlocksY;

		public GFp(uint[] p)
			: this(p, false)
		{
		}

		/// <summary>
		/// Set only for a DIVISION instance; its ModPow runs through this Montgomery instance.
		/// </summary>
		private GFp gfMont = null;

		/// <summary>
		/// Field setup must follow this order: reduction type, then one and two (which depend on
		/// it), then invConst, and finally gfMont.
		/// </summary>
		public GFp(uint[] p, bool useInternalDomain)
		{
			this.p = p;
			n = p.Length;
			bigInt = new BigInt(n);
			lastIdx = n - 1;
			pOffset = n - Utils.WordLength(p);
			one = new uint[n];
			two = new uint[n];
			dtMult = new uint[n << 1];
			dtSqr = new uint[n << 1];
			dtToDom = new uint[n << 1];
			aRmt = new uint[(n << 1) + 1];
			uBinInv = new uint[n];
			vBinInv = new uint[n];
			x1BinInv = new uint[n];
			x2BinInv = new uint[n];
			uInv = new uint[n];
			vInv = new uint[n];
			x1Inv = new uint[n];
			x2Inv = new uint[n];
			aIPow = new uint[n];
			yIPow = new uint[n];
			tPow = new uint[n];
			powICombPrec = new uint[n];
			sqrWinPrec = new uint[n];
			t1Sqrt = new uint[n];
			t2Sqrt = new uint[n];
			t3Sqrt = new uint[n];
			t4Sqrt = new uint[n];
			t5Sqrt = new uint[n];
			q0Lucas = new uint[n];
			q1Lucas = new uint[n];
			v0Lucas = new uint[n];
			v1Lucas = new uint[n];
			tLucas = new uint[n];
			invConst = new uint[n];
			winBlocksA = new uint[n << 5];
			// Subtraction binds tighter than shift, so 1 << WINDOW_WIDTH - 1 is 1 << 4 = 16
			// entries.
			winCompA = new uint[1 << WINDOW_WIDTH - 1][];
			winBlocksY = new uint[n << 5];
			winCompY = new uint[1 << WINDOW_WIDTH - 1][];
			int i = 0;
			for (; i < 1 << WINDOW_WIDTH - 1; i++)
			{
				winCompA[i] = new uint[n];
				winCompY[i] = new uint[n];
			}
			reductionType = -1;
			if (n == 8)
			{
				// All words except the last equal 0xFFFFFFFF means p = 2^256 − c; for example,
				// p[7] = 0xFFFFFFF1 gives crandallConst = 15.
				if (p[0] == uint.MaxValue)
				{
					i = 0;
					for (; i < lastIdx && p[i] == uint.MaxValue; i++)
					{
					}
					if (i == lastIdx)
					{
						reductionType = CRANDALL_2KMC;
						// Unary minus on a uint yields a long, so the cast gives 2^32 − p[7].
						crandallConst = (uint)(-p[i]);
					}
				}
				else if (p[0] == 0x80000000u)
				{
					i = 1;
					for (; i < lastIdx && p[i] == 0; i++)
					{
					}
					// The bound keeps crandallConst = 2·p[7] within one word.
					if (i == lastIdx && p[i] <= 0x7FFFFFFFu)
					{
						reductionType = CRANDALL_2KPC;
						crandallConst = p[i] * 2;
					}
				}
			}
			if (reductionType == -1)
			{
				if (useInternalDomain)
				{
					// Montgomery form is set up only for the internal instance. A plain division
					// instance builds one at the end of this constructor and sends ModPow through it.
					montgomeryConst = GFp.CalculateMontgomeryConst(p);
					reductionType = MONTGOMERY;
				}
				else
				{
					reductionType = DIVISION;
				}
			}
			zero = bigInt.zero;
			ToInternalDomain(bigInt.one, one);
			ToInternalDomain(bigInt.two, two);
			// This computes R^2 mod p: the words from 2·pOffset to the end, all set to 0xFFFFFFFF,
			// make R^2 − 1, whose remainder plus one gives R^2 mod p.
			if (reductionType == MONTGOMERY)
			{
				i = 0;
				while (i < pOffset << 1)
				{
					dtToDom[i++] = 0u;
				}
				i = pOffset << 1;
				while (i < n << 1)
				{
					dtToDom[i++] = uint.MaxValue;
				}
				bigInt.Divide(dtToDom, p, null, invConst);
				bigInt.Add(invConst, bigInt.one, invConst);
			}
			else
			{
				// aIPow is used here as scratch for 2^BitLength(p) mod p, and invConst becomes its
				// inverse, the power that Invert removes. This runs before any ModPow, which uses
				// aIPow again.
				Utils.Copy(zero, dtToDom);
				// C# masks the shift count to its low five bits, so this sets bit BitLength % 32
				// in the word of weight 2^(32·(BitLength/32)). For a 256-bit p with n = 8 it puts
				// 1 in dtToDom[7], which is 2^256.
				dtToDom[(n << 1) - 1 - (BigInt.BitLength(p) >> 5)] = 1u << BigInt.BitLength(p);
				bigInt.Divide(dtToDom, p, null, aIPow);
				BinaryInvert(aIPow, invConst);
			}
			if (reductionType == DIVISION)
			{
				gfMont = new GFp(p, true);
			}
		}

		public uint[] GetOrder()
		{
			return p;
		}

		public bool ShouldUseInternalDomain()
		{
			return reductionType == DIVISION;
		}

		/// <summary>
		/// Under MONTGOMERY this places a pOffset words up in a 2n-word buffer, which is a·R, and
		/// takes the remainder mod p. Other types use plain values, so the value is copied.
		/// </summary>
		public void ToInternalDomain(uint[] a, uint[] r)
		{
			if (reductionType == MONTGOMERY)
			{
				Utils.Copy(zero, dtToDom);
				Array.Copy(a, 0, dtToDom, pOffset, n);
				bigInt.Divide(dtToDom, p, null, r);
			}
			else
			{
				Utils.Copy(a, r);
			}
		}

		public void FromInternalDomain(uint[] x, uint[] r)
		{
			if (reductionType == MONTGOMERY)
			{
				ReduceMontgomery(x, r);
			}
			else
			{
				Utils.Copy(x, r);
			}
		}

		public void Add(uint[] x, uint[] y, uint[] r)
		{
			// Operands are expected below p, so the sum is below 2p and a single subtraction
			// reduces it; the carry test covers sums that overflow n words.
			if ((bigInt.Add(x, y, r) != 0) || (BigInt.Compare(r, p) >= 0))
			{
				bigInt.Subtract(r, p, r);
			}
		}

		public void Subtract(uint[] x, uint[] y, uint[] r)
		{
			// A borrow means x < y; adding p wraps the two's-complement difference back into [0,
			// p).
			if (bigInt.Subtract(x, y, r) != 0)
			{
				bigInt.Add(r, p, r);
			}
		}

		public void Multiply(uint[] x, uint[] y, uint[] r)
		{
			// For eight words the unrolled 256-bit routines fill the 16-word buffer; both paths
			// end in the reduction the constructor picked.
			if (n == 8)
			{
				MultKaratsuba256(x, y, dtMult);
			}
			else
			{
				bigInt.Multiply(x, y, dtMult);
			}
			Reduce(dtMult, r);
		}

		public void Square(uint[] x, uint[] r)
		{
			if (n == 8)
			{
				SquareComba256(x, dtSqr);
			}
			else
			{
				bigInt.Square(x, dtSqr);
			}
			Reduce(dtSqr, r);
		}

		public void ModPow(uint[] x, uint[] k, uint[] r)
		{
			ModPow(x, k, null, null, null, null, r);
		}

		/// <summary>
		/// Computes a^z1 · y^z2 with one shared chain of squarings, either base may be null. A base
		/// with a table in combComp uses comb lookup; otherwise it uses the 5-bit window digits.
		/// Operands and the result are in this instance's domain.
		/// </summary>
		public void ModPow(uint[] a, uint[] z1, uint[][] combCompA, uint[] y, uint[] z2, uint[][] combCompY, uint[] r)
		{
			if (reductionType == DIVISION)
			{
				// aIPow and yIPow hold the Montgomery forms so the caller's arrays stay untouched;
				// the result is converted back in place.
				uint[] xx = aIPow;
				uint[] yy = yIPow;
				if (a != null)
				{
					gfMont.ToInternalDomain(a, xx);
				}
				else
				{
					xx = null;
				}
				if (y != null)
				{
					gfMont.ToInternalDomain(y, yy);
				}
				else
				{
					yy = null;
				}
				gfMont.ModPow(xx, z1, combCompA, yy, z2, combCompY, r);
				gfMont.FromInternalDomain(r, r);
			}
			else
			{
				if ((a == null) && (y == null))
				{
					throw new ArgumentException("a && y are null");
				}
				int topA = 0;
				int topY = 0;
				if ((a != null) && (combCompA == null))
				{
					GetWinBlocks(z1, GFp.WINDOW_WIDTH, winBlocksA);
					topA = BigInt.BitLength(z1) - 1;
					// The window table is rebuilt only when the base differs from the cached one
					// in winCompA[0]; the y table is always rebuilt.
					if (!BigInt.Equals(a, winCompA[0]))
					{
						GetWinPrecomp(a, GFp.WINDOW_WIDTH, winCompA);
					}
				}
				if ((y != null) && (combCompY == null))
				{
					GetWinBlocks(z2, GFp.WINDOW_WIDTH, winBlocksY);
					topY = BigInt.BitLength(z2) - 1;
					GetWinPrecomp(y, GFp.WINDOW_WIDTH, winCompY);
				}
				int combDA = 0;
				int combDY = 0;
				int combWA = 0;
				int combWY = 0;
				if ((a != null) && (combCompA != null))
				{
					// A table of 2^w entries gives width w; for example, 16 entries give w = 4 and
					// d = 64, so the loop runs bits 63 down to 0.
					combWA = BigInt.BitLength((uint)combCompA.Length) - 1;
					combDA = (GFp.COMB_POW_BITLEN + combWA - 1) / combWA;
					topA = combDA - 1;
				}
				if ((y != null) && (combCompY != null))
				{
					combWY = BigInt.BitLength((uint)combCompY.Length) - 1;
					combDY = (GFp.COMB_POW_BITLEN + combWY - 1) / combWY;
					topY = combDY - 1;
				}
				// The loop runs to the larger top of the two exponents; MultiplicationStep skips
				// positions beyond each exponent's own range.
				int top = (topA > topY) ? topA : topY;
				Utils.Copy(one, tPow);
				for (int bit = top; bit >= 0; bit--)
				{
					// Squaring first and then multiplying in a digit at position bit gives that
					// digit a final weight of 2^bit after the remaining squarings.
					Square(tPow, tPow);
					if (a != null)
					{
						MultiplicationStep(tPow, z1, combCompA, combDA, combWA, winBlocksA, winCompA, bit);
					}
					if (y != null)
					{
						MultiplicationStep(tPow, z2, combCompY, combDY, combWY, winBlocksY, winCompY, bit);
					}
				}
				Utils.Copy(tPow, r);
			}
		}

		/// <summary>
		/// Multiplies s by the factor for position i. In comb mode, bits i, i+d, …, i+(w−1)·d of n
		/// form the table index. In window mode, the odd digit k stored at i selects winComp[k
		/// &gt;&gt; 1] = base^k.
		/// </summary>
		private void MultiplicationStep(uint[] s, uint[] n, uint[][] combComp, int d, int combWidth, uint[] winBlocks, uint[][] winComp, int i)
		{
			if (combComp != null)
			{
				if (i < d)
				{
					uint index = 0;
					int last = n.Length - 1;
					int k = i + (combWidth - 1) * d;
					// Bit positions past the exponent's last word are skipped; they would only add
					// leading zeros to the index.
					for (; (k >> 5) > last; k -= d)
					{
					}
					for (; k >= 0; k -= d)
					{
						index <<= 1;
						index |= (n[last - (k >> 5)] >> k) & 1;
					}
					// Index 0 stands for the factor one and is never read, which is why an
					// imported table can leave entry 0 as zero.
					if (index != 0)
					{
						Multiply(s, combComp[index], s);
					}
				}
			}
			else if (i < winBlocks.Length)
			{
				uint k = winBlocks[i];
				if (k != 0)
				{
					Multiply(s, winComp[k >> 1], s);
				}
			}
		}

		/// <summary>
		/// Writes entries 1 to num−1 as fixed-width byte strings of ceil(BitLength(p)/8) bytes;
		/// entry 0 (one) is left out.
		/// </summary>
		public byte[] ExportPrecomp(uint[][] comp)
		{
			int byteLen = BigInt.BitLength(p) + 7 >> 3;
			int num = comp.Length;
			byte[] outPrec = new byte[byteLen * (num - 1)];
			int offset = 0;
			byte[] b;
			for (int i = 1; i < num; i++)
			{
				b = Utils.ToByteArray(comp[i], byteLen);
				Array.Copy(b, 0, outPrec, offset, byteLen);
				offset += byteLen;
			}
			return outPrec;
		}

		public static uint[][] ImportPrecomp(uint[] p, byte[] input)
		{
			int bitLen = BigInt.BitLength(p);
			int byteLen = bitLen + 7 >> 3;
			int n = p.Length;
			// The table size is recovered from the byte count. For example, with a 256-bit p, 480
			// bytes give 15 entries; 15 + 1 = 16 has bit length 5, so l = 4 and num = 16.
			int l = BigInt.BitLength((uint)(input.Length / byteLen + 1)) - 1;
			int num = 1 << l;
			uint[][] outPrec = new uint[num][];
			int offset = 0;
			byte[] b = new byte[byteLen];
			outPrec[0] = new uint[n];
			for (int i = 1; i < num; i++)
			{
				Array.Copy(input, offset, b, 0, byteLen);
				offset += byteLen;
				outPrec[i] = Utils.FromByteArray(b, n);
			}
			return outPrec;
		}

		/// <summary>
		/// Builds the 2^w comb table: r[index] is the product of a^(2^(j·d)) over the set bits j of
		/// index. Each round squares d times to get the next a^(2^(i·d)) and then fills the upper
		/// half r[2^i + h] = r[h] · that power. r must hold 2^w entries.
		/// </summary>
		public void SetCombPrecomp(uint[] a, int w, uint[][] r)
		{
			int d = (COMB_POW_BITLEN + w - 1) / w;
			Utils.Copy(a, powICombPrec);
			Utils.Copy(one, r[0]);
			Utils.Copy(a, r[1]);
			for (int i = 1; i < w; i++)
			{
				int width = 1 << i;
				for (int j = 0; j < d; j++)
				{
					Square(powICombPrec, powICombPrec);
				}
				for (int h = 0; h < width; h++)
				{
					Multiply(r[h], powICombPrec, r[width | h]);
				}
			}
		}

		/*
		 * Converts <code>BigInt k</code> to (eventually sparse)
		 * array where <code>k == sum[i * r[i]]</code>.
		 */

		public static void GetWinBlocks(uint[] k, int w, uint[] r)
		{
			uint bits = 0;
			// With w = 5 this is 16. Once the oldest collected bit reaches this position, w bits
			// have been gathered and a digit is emitted.
			uint isNegMask = (uint)(1 << w - 1);
			int n = k.Length;
			int bit;
			for (bit = (n << 5) - 1; bit >= 0; bit--)
			{
				r[bit] = 0;
				bits = bits << 1 | (k[n - 1 - (bit >> 5)] >> bit) & 1;
				if ((bits & isNegMask) != 0)
				{
					int shift = 0;
					// Trailing zeros are moved into the position, so every stored digit is odd.
					// For example, low bits 10110 give digit 11 at bit 1, since 11 · 2 = 22.
					while (((bits & 1) == 0))
					{
						bits >>= 1;
						shift++;
					}
					r[bit + shift] = bits;
					bits = 0;
				}
			}
			// Bits left after the scan form the last digit at the bottom of the exponent.
			if (bits != 0)
			{
				int shift = 0;
				while (((bits & 1) == 0))
				{
					bits >>= 1;
					shift++;
				}
				r[shift] = bits;
			}
		}

		/// <summary>
		/// Table entry i is a^(2i+1), made by repeated multiplication by a^2, so winComp[k &gt;&gt;
		/// 1] = a^k for odd k below 2^w.
		/// </summary>
		private void GetWinPrecomp(uint[] a, int w, uint[][] r)
		{
			int precompLen = 1 << w - 1;
			Square(a, sqrWinPrec);
			Utils.Copy(a, r[0]);
			for (int i = 1; i < precompLen; i++)
			{
				Multiply(r[i - 1], sqrWinPrec, r[i]);
			}
		}

		public void Reduce(uint[] x, uint[] r)
		{
			switch (reductionType)
			{
				case MONTGOMERY:
					ReduceMontgomery(x, r);
					break;
				case CRANDALL_2KMC:
					ReduceCrandall2KMC(x, r);
					break;
				case CRANDALL_2KPC:
					ReduceCrandall2KPC(x, r);
					break;
				default:
					bigInt.Divide(x, p, null, r);
					break;
			}
		}

		/// <summary>
		/// Binary extended Euclid on u = x, v = p, keeping x1·x ≡ u and x2·x ≡ v (mod p). Each even
		/// value is halved together with its coefficient, and the smaller is subtracted from the
		/// larger, until one of them reaches 1. Values are plain, not in the internal domain.
		/// </summary>
		private void BinaryInvert(uint[] x, uint[] r)
		{
			if (BigInt.Equals(x, bigInt.one))
			{
				Utils.Copy(x, r);
				return;
			}
			Utils.Copy(x, uBinInv);
			Utils.Copy(p, vBinInv);
			Utils.Copy(bigInt.one, x1BinInv);
			Utils.Copy(bigInt.zero, x2BinInv);
			while (!BigInt.Equals(uBinInv, bigInt.one) && !BigInt.Equals(vBinInv, bigInt.one))
			{
				while (((uBinInv[lastIdx] & 1) == 0))
				{
					BigInt.ShiftRight(uBinInv, 0, 1, uBinInv);
					uint bit = 0;
					// An odd coefficient is made even by adding p, and the carry out of the
					// addition is handed to ShiftRight so the halved sum keeps its top bit.
					if ((x1BinInv[lastIdx] & 1) != 0)
					{
						bit = bigInt.Add(x1BinInv, p, x1BinInv);
					}
					BigInt.ShiftRight(x1BinInv, bit, 1, x1BinInv);
				}
				while (((vBinInv[lastIdx] & 1) == 0))
				{
					BigInt.ShiftRight(vBinInv, 0, 1, vBinInv);
					uint bit = 0;
					if ((x2BinInv[lastIdx] & 1) != 0)
					{
						bit = bigInt.Add(x2BinInv, p, x2BinInv);
					}
					BigInt.ShiftRight(x2BinInv, bit, 1, x2BinInv);
				}
				if (BigInt.Compare(uBinInv, vBinInv) >= 0)
				{
					bigInt.Subtract(uBinInv, vBinInv, uBinInv);
					Subtract(x1BinInv, x2BinInv, x1BinInv);
				}
				else
				{
					bigInt.Subtract(vBinInv, uBinInv, vBinInv);
					Subtract(x2BinInv, x1BinInv, x2BinInv);
				}
			}
			if (BigInt.Equals(uBinInv, bigInt.one))
			{
				Utils.Copy(x1BinInv, r);
			}
			else
			{
				Utils.Copy(x2BinInv, r);
			}
		}

		/// <summary>
		/// x is in the internal domain; zero throws, and this instance's one returns itself.
		/// </summary>
		public void Invert(uint[] x, uint[] r)
		{
			if (BigInt.Equals(x, bigInt.zero))
			{
				throw new ArgumentException("inverting ZERO.");
			}
			if (BigInt.Equals(x, one))
			{
				Utils.Copy(x, r);
				return;
			}
			Utils.Copy(x, uInv);
			Utils.Copy(p, vInv);
			Utils.Copy(bigInt.one, x1Inv);
			Utils.Copy(bigInt.zero, x2Inv);
			int alpha = 0;
			uint bitu = 0;
			// Each pass halves u or v, and alpha counts the passes, so the result carries a factor
			// 2^alpha to remove. bitu keeps the bit last shifted out of x1Inv so the final
			// subtraction of p can account for it.
			while (!BigInt.Equals(vInv, bigInt.zero))
			{
				if ((vInv[lastIdx] & 1) == 0)
				{
					BigInt.ShiftRight(vInv, 0, 1, vInv);
					bitu = BigInt.ShiftLeft(x1Inv, 1, x1Inv);
				}
				else if ((uInv[lastIdx] & 1) == 0)
				{
					BigInt.ShiftRight(uInv, 0, 1, uInv);
					BigInt.ShiftLeft(x2Inv, 1, x2Inv);
				}
				else if (BigInt.Compare(vInv, uInv) >= 0)
				{
					bigInt.Subtract(vInv, uInv, vInv);
					BigInt.ShiftRight(vInv, 0, 1, vInv);
					bigInt.Add(x2Inv, x1Inv, x2Inv);
					bitu = BigInt.ShiftLeft(x1Inv, 1, x1Inv);
				}
				else
				{
					bigInt.Subtract(uInv, vInv, uInv);
					BigInt.ShiftRight(uInv, 0, 1, uInv);
					bigInt.Add(x2Inv, x1Inv, x1Inv);
					BigInt.ShiftLeft(x2Inv, 1, x2Inv);
				}
				alpha++;
			}
			if ((bitu != 0) || (BigInt.Compare(x1Inv, p) >= 0))
			{
				bigInt.Subtract(x1Inv, p, x1Inv);
			}
			// x1Inv = x^(-1) * 2^(alpha)
			// (mod p)
			int blength = BigInt.BitLength(p);
			if (reductionType == MONTGOMERY)
			{
				// invConst is R^2, so this Montgomery product multiplies by R; when alpha exceeds
				// the bit length, a further product with 2^beta, beta = 2·BitLength − alpha, sets
				// the power of two to 2·BitLength before the R^−1 of that multiply.
				Multiply(x1Inv, invConst, x1Inv);
				if (alpha > blength)
				{
					int beta = (blength << 1) - alpha;
					Utils.Copy(zero, r);
					r[lastIdx - (beta >> 5)] = (uint)(1 << beta);
					Multiply(x1Inv, r, r);
				}
				else
				{
					Utils.Copy(x1Inv, r);
				}
			}
			else
			{
				// The value is halved mod p down to x^−1 · 2^BitLength; invConst, the inverse of
				// 2^BitLength, then leaves x^−1.
				while ((alpha > blength))
				{
					bitu = 0;
					if ((x1Inv[lastIdx] & 1) != 0)
					{
						bitu = bigInt.Add(x1Inv, p, x1Inv);
					}
					BigInt.ShiftRight(x1Inv, bitu, 1, x1Inv);
					alpha--;
				}
				Multiply(x1Inv, invConst, r);
			}
		}

		/// <summary>
		/// Returns false when x has no square root mod p, which leaves r unchanged; 0 and 1 are
		/// their own roots.
		/// </summary>
		public bool SquareRoot(uint[] x, uint[] r)
		{
			if (reductionType == MONTGOMERY)
			{
				throw new ArgumentException("unsupported operation");
			}
			if (BigInt.Equals(x, zero) || BigInt.Equals(x, one))
			{
				Utils.Copy(x, r);
				return true;
			}
			uint c;
			uint[] q;
			// For p ≡ 3 mod 4, x^((p+1)/4) is a root if one exists; (p >> 2) + 1 equals (p+1)/4
			// here. Squaring checks whether it is.
			if ((p[lastIdx] & 3) == 3)
			{
				q = t1Sqrt;
				BigInt.ShiftRight(p, 0, 2, q);
				bigInt.Add(q, one, q);
				ModPow(x, q, t2Sqrt);
				Square(t2Sqrt, t3Sqrt);
				if (BigInt.Equals(t3Sqrt, x))
				{
					Utils.Copy(t2Sqrt, r);
					return true;
				}
				return false;
			}
			uint[] t1;
			uint[] t2;
			uint[] t3;
			uint[] t4;
			// For p ≡ 5 mod 8: α = (2x)^((p−5)/8), i = 2x·α^2, and the candidate root is x·α·(i −
			// 1), checked by squaring. p >> 3 equals (p−5)/8.
			if ((p[lastIdx] & 7) == 5)
			{
				t1 = t1Sqrt;
				t2 = t2Sqrt;
				t3 = t3Sqrt;
				t4 = t4Sqrt;
				Add(x, x, t1);
				BigInt.ShiftRight(p, 0, 3, t3);
				ModPow(t1, t3, t2); // alpha
				Square(t2, t4);
				Multiply(t4, t1, t4);
				Subtract(t4, one, t4);
				Multiply(t4, t2, t4);
				Multiply(x, t4, t1Sqrt);
				Square(t1Sqrt, t3);
				if (BigInt.Equals(t3, x))
				{
					Utils.Copy(t1Sqrt, r);
					return true;
				}
				return false;
			}
			// p == 8*u + 1
			uint[] P;
			uint[] Q;
			uint[] k;
			uint[] rV;
			uint[] rQ;

			P = t1Sqrt;
			Q = t2Sqrt;
			k = t3Sqrt;
			rV = t4Sqrt;
			rQ = t5Sqrt;
			// For p ≡ 1 mod 8 this uses Lucas sequences with Q = x, k = (p+1)/2 and a random P.
			// The carry from p + 1 is shifted back in so the halving is exact.
			c = bigInt.Add(p, one, k);
			BigInt.ShiftRight(k, c, 1, k);
			Utils.Copy(x, Q);
			System.Random random = new System.Random();
			uint[] pMinusOne;
			do
			{
				bigInt.GetRandomNumber(random, p, P);
				LucasSequence(P, Q, k, rV, rQ);
				c = 0;
				// V_k/2 mod p is the candidate root: an odd V gets p added first.
				if (BigInt.GetBit(rV, 0) == 1)
				{
					c = bigInt.Add(rV, p, rV);
				}
				BigInt.ShiftRight(rV, c, 1, rV);
				Square(rV, P);
				if (BigInt.Equals(P, x))
				{
					Utils.Copy(rV, r);
					return true;
				}
				pMinusOne = t4Sqrt;
				bigInt.Subtract(p, one, pMinusOne);
			}
			while (!((BigInt.Compare(rQ, one) > 0) && (BigInt.Compare(rQ, pMinusOne) < 0)));
			return false;
		}

		/// <summary>
		/// Left-to-right ladder keeping v0 = V_j, v1 = V_(j+1) and the matching powers of Q, using
		/// V_2j = V_j^2 − 2Q^j and V_2j+1 = V_j·V_(j+1) − P·Q^j. Each bit of k either doubles or
		/// doubles-and-increments j.
		/// </summary>
		private void LucasSequence(uint[] P, uint[] Q, uint[] k, uint[] rVk, uint[] rQk2)
		{
			Utils.Copy(one, q0Lucas);
			Utils.Copy(q0Lucas, q1Lucas);
			Utils.Copy(two, v0Lucas);
			Utils.Copy(P, v1Lucas);
			for (int i = BigInt.BitLength(k) - 1; i >= 0; i--)
			{
				Multiply(q0Lucas, q1Lucas, q0Lucas);
				if (BigInt.GetBit(k, i) == 1)
				{
					Multiply(q0Lucas, Q, q1Lucas);
					Multiply(v0Lucas, v1Lucas, v0Lucas);
					Multiply(q0Lucas, P, tLucas);
					Subtract(v0Lucas, tLucas, v0Lucas);
					Square(v1Lucas, v1Lucas);
					Add(q1Lucas, q1Lucas, tLucas);
					Subtract(v1Lucas, tLucas, v1Lucas);
				}
				else
				{
					Utils.Copy(q0Lucas, q1Lucas);
					Multiply(v0Lucas, v1Lucas, v1Lucas);
					Multiply(q0Lucas, P, tLucas);
					Subtract(v1Lucas, tLucas, v1Lucas);
					Square(v0Lucas, v0Lucas);
					Add(q0Lucas, q0Lucas, tLucas);
					Subtract(v0Lucas, tLucas, v0Lucas);
				}
			}
			Utils.Copy(v0Lucas, rVk);
			Utils.Copy(q0Lucas, rQk2);
		}

		/// <summary>
		/// Newton iteration for the inverse of p's lowest word mod 2^32. For odd p, p·p ≡ 1 mod 8
		/// gives 3 correct bits, and each step doubles that (3, 6, 12, 24, 48), so four steps are
		/// enough.
		/// </summary>
		private static uint CalculateMontgomeryConst(uint[] p)
		{
			uint bm = p[p.Length - 1];
			uint mi = bm;
			mi *= 2 - bm * mi;
			mi *= 2 - bm * mi;
			mi *= 2 - bm * mi;
			mi *= 2 - bm * mi;
			return (uint)(-mi);
		}

		private void ReduceMontgomery(uint[] x, uint[] r)
		{
			// x·R^−1 mod p with R = 2^(32·m), m = n − pOffset, the factor ToInternalDomain applies.
			// Each step adds u·p, u = word·montgomeryConst, to clear the lowest remaining word; the
			// cleared words are then dropped. aRmt has one spare word for the top carry.
			int m = n - pOffset;
			int top = aRmt.Length - 1;
			Utils.Copy(x, aRmt);
			for (int i = 0; i < m; i++)
			{
				ulong u = aRmt[top - i] * montgomeryConst;
				ulong c = 0;
				int j = 0;
				for (; j < m; j++)
				{
					c = u * p[lastIdx - j] + aRmt[top - i - j] + (c >> 32);
					aRmt[top - i - j] = (uint)c;
				}
				for (j = top - i - m; (c >>= 32) != 0; j--)
				{
					c += aRmt[j];
					aRmt[j] = (uint)c;
				}
			}
			Array.Copy(aRmt, pOffset + 1, r, 0, n);
			// The result is below 2p; a carry past n words lands in aRmt[pOffset].
			if ((aRmt[pOffset] != 0) || (BigInt.Compare(r, p) >= 0))
			{
				bigInt.Subtract(r, p, r);
			}
		}

		/// <summary>
		/// Folds the high half as H·c + L, leaving at most one extra word co. It then estimates the
		/// quotient by p from co and dt[0], and subtracts that multiple of p, adding p back once if
		/// the result went negative.
		/// </summary>
		private void ReduceCrandall2KMC(uint[] x, uint[] r)
		{
			uint[] dt = r;
			ulong yc = 0;
			int i = lastIdx;
			for (; i >= 0; i--)
			{
				yc = (yc >> 32) + x[i] * (ulong)crandallConst + x[i + n];
				dt[i] = (uint)yc;
			}
			ulong co = yc >> 32;
			yc = co + dt[0];
			// Division by p's top word 0xFFFFFFFF without dividing: co·2^32 + dt[0] = co·(2^32 −
			// 1) + (co + dt[0]), so quotient and remainder come from co + dt[0].
			ulong ndt = co + yc / 0xffffffffU;
			ulong q0 = yc % 0xffffffffU;
			if (ndt != 0)
			{
				// Standard one-step quotient correction using p's second word, which is also
				// 0xFFFFFFFF; a quotient of 2^32 is also pulled down by one.
				if (((ndt == 0x100000000U) || ((ndt * 0xffffffffU) > ((q0 << 32) + dt[1]))))
				{
					ndt--;
				}
				yc = ndt * p[lastIdx];
				// Subtracts ndt·p word by word, with the low word of p separate and all others
				// 0xFFFFFFFF; bit 63 of each 64-bit difference is the borrow into the next word.
				ulong diff = dt[lastIdx] - (yc & GFp.LONG_MASK);
				dt[lastIdx] = (uint)diff;
				ulong qMul = ndt * 0xffffffffU;
				i = n - 2;
				for (; i >= 0; i--)
				{
					yc = qMul + (yc >> 32) + (diff >> 63);
					diff = dt[i] - (yc & GFp.LONG_MASK);
					dt[i] = (uint)diff;
				}
				diff = co - (yc >> 32) - (diff >> 63);
				if ((diff > 0x7FFFFFFFu))
				{
					yc = (ulong)dt[lastIdx] + p[lastIdx];
					dt[lastIdx] = (uint)yc;
					i = n - 2;
					for (; i >= 0; i--)
					{
						yc = (ulong)dt[i] + 0xffffffffU + (yc >> 32);
						dt[i] = (uint)yc;
					}
				}
			}
		}

		/// <summary>
		/// Computes H·c − L, the negation of x mod p. If that is negative, negating it gives L −
		/// H·c ≡ x directly, minus p once if needed. Otherwise it is reduced by a quotient estimate
		/// and the result is p minus it.
		/// </summary>
		private void ReduceCrandall2KPC(uint[] x, uint[] r)
		{
			uint[] dt = r;
			ulong yc = 0;
			ulong acc = 0;
			int i = lastIdx;
			for (; i >= 0; i--)
			{
				yc = (yc >> 32) + x[i] * (ulong)crandallConst;
				acc = (yc & GFp.LONG_MASK) - x[i + n] - (acc >> 63);
				dt[i] = (uint)acc;
			}
			acc = (yc >> 32) - (acc >> 63);
			ulong high = acc & GFp.LONG_MASK;
			if ((acc > 0x7FFFFFFFu))
			{
				acc = 0;
				i = lastIdx;
				for (; i >= 0; i--)
				{
					// negate dt
					acc = ~(dt[i] + (acc >> 63)) + 1;
					dt[i] = (uint)acc;
				}
				int res = 0;
				i = 0;
				for (; i < n; i++)
				{
					if (dt[i] != p[i])
					{
						res = (dt[i] > p[i]) ? 1 : -1;
						break;
					}
				}
				if (res >= 0)
				{
					// Subtracting p here means subtracting c/2 from the low word and 0x80000000
					// from the top word, since p's middle words are zero.
					acc = dt[lastIdx] - (ulong)(crandallConst >> 1);
					dt[lastIdx] = (uint)acc;
					i = n - 2;
					for (; i >= 1; i--)
					{
						acc = dt[i] - (acc >> 63);
						dt[i] = (uint)acc;
					}
					dt[0] = (uint)(dt[0] - 0x80000000 - (acc >> 63));
				}
			}
			else
			{
				// h = floor(v / 2^255) is the quotient estimate for p ≈ 2^255; at 2^32 it is cut
				// by one so h·p stays within the available words.
				ulong h = (high << 1) + (dt[0] >> 31);
				ulong zz0 = dt[0] & 0x7FFFFFFF;
				if ((h == 0x100000000U))
				{
					h--;
					zz0 += 0x80000000;
				}
				yc = h * (crandallConst >> 1);
				acc = dt[lastIdx] - (yc & GFp.LONG_MASK);
				dt[lastIdx] = (uint)acc;
				i = n - 2;
				for (; i >= 1; i--)
				{
					yc = (yc >> 32) + (acc >> 63);
					acc = dt[i] - (yc & GFp.LONG_MASK);
					dt[i] = (uint)acc;
				}
				yc = h * 0x80000000 + (yc >> 32) + (acc >> 63);
				acc = dt[0] - (yc & GFp.LONG_MASK);
				dt[0] = (uint)acc;
				acc = high - (yc >> 32) - (acc >> 63);
				// A negative remainder means h was one too large; negating gives h·p − v, which is
				// again ≡ x.
				if ((acc > 0x7FFFFFFFu))
				{
					acc = 0;
					i = lastIdx;
					for (; i >= 0; i--)
					{
						acc = ~(dt[i] + (acc >> 63)) + 1;
						dt[i] = (uint)acc;
					}
				}
				else
				{
					// Forms p − dt, the residue of x. orAll detects dt = 0, where p − 0 would give
					// p instead of zero.
					uint orAll = dt[lastIdx];
					acc = (ulong)(crandallConst >> 1) - (ulong)dt[lastIdx];
					dt[lastIdx] = (uint)acc;
					i = lastIdx - 1;
					for (; i >= 1; i--)
					{
						orAll |= dt[i];
						acc = ~(dt[i] + (acc >> 63)) + 1;
						dt[i] = (uint)acc;
					}
					orAll |= dt[0];
					acc = 0x80000000 - dt[0] - (acc >> 63);
					dt[0] = (uint)acc;
					if ((orAll == 0))
					{
						Array.Copy(zero, 0, dt, 0, dt.Length);
					}
				}
			}
		}

		/// <summary>
		/// Schoolbook on nine 29-bit limbs per operand, with products arranged in Karatsuba fashion
		/// over three groups of three limbs, combined the same way at the group level. Limb
		/// products take at most 62 bits of a 64-bit word. Subtractions may wrap in ulong, but the
		/// true coefficients are nonnegative and fit, so the sums come out right.
		/// </summary>
		private static void MultKaratsuba256(uint[] a, uint[] b, uint[] r)
		{
			uint a7 = a[7];
			uint a6 = a[6];
			uint a5 = a[5];
			uint a4 = a[4];
			uint a3 = a[3];
			uint a2 = a[2];
			uint a1 = a[1];
			uint a0 = a[0];
			ulong a07 = a7 & GFp.MASK_29_BIT;
			ulong a17 = (a7 >> 29) | ((a6 & 0x3FFFFFF) << 3);
			ulong a27 = (a6 >> 26) | ((a5 & 0x7FFFFF) << 6);
			ulong a37 = (a5 >> 23) | ((a4 & 0xFFFFF) << 9);
			ulong a47 = (a4 >> 20) | ((a3 & 0x1FFFF) << 12);
			ulong a57 = (a3 >> 17) | ((a2 & 0x3FFF) << 15);
			ulong a67 = (a2 >> 14) | ((a1 & 0x7FF) << 18);
			ulong a77 = (a1 >> 11) | ((a0 & 0xFF) << 21);
			ulong a87 = a0 >> 8;
			a7 = b[7];
			a6 = b[6];
			a5 = b[5];
			a4 = b[4];
			a3 = b[3];
			a2 = b[2];
			a1 = b[1];
			a0 = b[0];
			ulong b07 = a7 & GFp.MASK_29_BIT;
			ulong b17 = (a7 >> 29) | ((a6 & 0x3FFFFFF) << 3);
			ulong b27 = (a6 >> 26) | ((a5 & 0x7FFFFF) << 6);
			ulong b37 = (a5 >> 23) | ((a4 & 0xFFFFF) << 9);
			ulong b47 = (a4 >> 20) | ((a3 & 0x1FFFF) << 12);
			ulong b57 = (a3 >> 17) | ((a2 & 0x3FFF) << 15);
			ulong b67 = (a2 >> 14) | ((a1 & 0x7FF) << 18);
			ulong b77 = (a1 >> 11) | ((a0 & 0xFF) << 21);
			ulong b87 = a0 >> 8;
			ulong yy0 = a07 * b07;
			ulong yy1 = a17 * b17;
			ulong yy2 = a27 * b27;
			ulong yy3 = a37 * b37;
			ulong yy4 = a47 * b47;
			ulong yy5 = a57 * b57;
			ulong yy6 = a67 * b67;
			ulong yy7 = a77 * b77;
			ulong yy8 = a87 * b87;
			// Limb-1 coefficient within the low group: (a1 + a0)(b1 + b0) − a1·b1 − a0·b0 = a1·b0
			// + a0·b1. yy10 adds back a1·b1 to give the limb-2 coefficient.
			ulong yy9 = ((a17 + a07) * (b17 + b07)) - yy1 - yy0;
			ulong yy10 = ((a27 + a07) * (b27 + b07)) - yy2 - yy0 + yy1;
			ulong yy11 = ((a27 + a17) * (b27 + b17)) - yy2 - yy1;
			ulong yy12 = ((a47 + a37) * (b47 + b37)) - yy4 - yy3;
			ulong yy13 = ((a57 + a37) * (b57 + b37)) - yy5 - yy3 + yy4;
			ulong yy14 = ((a57 + a47) * (b57 + b47)) - yy5 - yy4;
			ulong yy15 = ((a77 + a67) * (b77 + b67)) - yy7 - yy6;
			ulong yy16 = ((a87 + a67) * (b87 + b67)) - yy8 - yy6 + yy7;
			ulong yy17 = ((a87 + a77) * (b87 + b77)) - yy8 - yy7;
			ulong yy18 = a57 + a27;
			ulong yy19 = a47 + a17;
			ulong yy20 = a37 + a07;
			ulong yy21 = b57 + b27;
			ulong yy22 = b47 + b17;
			ulong yy23 = b37 + b07;
			ulong yy24 = yy20 * yy23;
			ulong yy25 = yy19 * yy22;
			ulong yy26 = yy18 * yy21;
			ulong yy27 = a87 + a27;
			ulong yy28 = a77 + a17;
			ulong yy29 = a67 + a07;
			ulong yy30 = b87 + b27;
			ulong yy31 = b77 + b17;
			ulong yy32 = b67 + b07;
			ulong yy33 = yy29 * yy32;
			ulong yy34 = yy28 * yy31;
			ulong yy35 = yy27 * yy30;
			ulong yy36 = a87 + a57;
			ulong yy37 = a77 + a47;
			ulong yy38 = a67 + a37;
			ulong yy39 = b87 + b57;
			ulong yy40 = b77 + b47;
			ulong yy41 = b67 + b37;
			ulong yy42 = yy38 * yy41;
			ulong yy43 = yy37 * yy40;
			ulong yy44 = yy36 * yy39;
			ulong yy0a = yy0;
			// Carry pass turning each column into a 29-bit limb, with the excess added to the next
			// column.
			ulong yy1a = yy0a >> 29;
			yy0a &= GFp.MASK_29_BIT;
			yy1a += yy9;
			ulong yy2a = yy1a >> 29;
			yy1a &= GFp.MASK_29_BIT;
			yy2a += yy10;
			ulong yy3a = yy2a >> 29;
			yy2a &= GFp.MASK_29_BIT;
			yy3a += yy11 + (yy24 - yy0 - yy3);
			ulong yy4a = yy3a >> 29;
			yy3a &= GFp.MASK_29_BIT;
			yy4a += yy2 + ((yy19 + yy20) * (yy22 + yy23) - yy25 - yy24 - yy9 - yy12);
			ulong yy5a = yy4a >> 29;
			yy4a &= GFp.MASK_29_BIT;
			yy5a += (yy18 + yy20) * (yy21 + yy23) - yy26 - yy24 + yy25 - yy10 - yy13;
			ulong yy6a = yy5a >> 29;
			yy5a &= GFp.MASK_29_BIT;
			yy6a += (yy18 + yy19) * (yy21 + yy22) - yy26 - yy25 - yy11 - yy14 + (yy33 - yy6 - yy0 + yy3);
			ulong yy7a = yy6a >> 29;
			yy6a &= GFp.MASK_29_BIT;
			yy7a += yy26 - yy2 - yy5 + ((yy28 + yy29) * (yy31 + yy32) - yy34 - yy33 - yy15 - yy9 + yy12);
			ulong yy8a = yy7a >> 29;
			yy7a &= GFp.MASK_29_BIT;
			yy8a += (yy27 + yy29) * (yy30 + yy32) - yy35 - yy33 + yy34 - yy16 - yy10 + yy13;
			ulong yy9a = yy8a >> 29;
			yy8a &= GFp.MASK_29_BIT;
			yy9a += (yy27 + yy28) * (yy30 + yy31) - yy35 - yy34 - yy17 - yy11 + yy14 + (yy42 - yy6 - yy3);
			ulong yy10a = yy9a >> 29;
			yy9a &= GFp.MASK_29_BIT;
			yy10a += yy35 - yy8 - yy2 + yy5 + ((yy37 + yy38) * (yy40 + yy41) - yy43 - yy42 - yy15 - yy12);
			ulong yy11a = yy10a >> 29;
			yy10a &= GFp.MASK_29_BIT;
			yy11a += (yy36 + yy38) * (yy39 + yy41) - yy44 - yy42 + yy43 - yy16 - yy13;
			ulong yy12a = yy11a >> 29;
			yy11a &= GFp.MASK_29_BIT;
			yy12a += (yy36 + yy37) * (yy39 + yy40) - yy44 - yy43 - yy17 - yy14 + yy6;
			ulong yy13a = yy12a >> 29;
			yy12a &= GFp.MASK_29_BIT;
			yy13a += yy44 - yy8 - yy5 + yy15;
			ulong yy14a = yy13a >> 29;
			yy13a &= GFp.MASK_29_BIT;
			yy14a += yy16;
			ulong yy15a = yy14a >> 29;
			yy14a &= GFp.MASK_29_BIT;
			yy15a += yy17;
			ulong yy16a = yy15a >> 29;
			yy15a &= GFp.MASK_29_BIT;
			yy16a += yy8;
			ulong yy17a = yy16a >> 29;
			yy16a &= GFp.MASK_29_BIT;

			// Packs the 29-bit limbs into 16 big-endian words. r[6] covers bits 288 to 319: limb 9
			// starts at bit 261 (>> 27), limb 10 at 290 (<< 2) and limb 11 at 319 (<< 31).
			r[15] = (uint)((yy1a << 29) | yy0a);
			r[14] = (uint)((yy2a << 26) | (yy1a >> 3));
			r[13] = (uint)((yy3a << 23) | (yy2a >> 6));
			r[12] = (uint)((yy4a << 20) | (yy3a >> 9));
			r[11] = (uint)((yy5a << 17) | (yy4a >> 12));
			r[10] = (uint)((yy6a << 14) | (yy5a >> 15));
			r[9] = (uint)((yy7a << 11) | (yy6a >> 18));
			r[8] = (uint)((yy8a << 8) | (yy7a >> 21));
			r[7] = (uint)((yy9a << 5) | (yy8a >> 24));
			r[6] = (uint)((yy11a << 31) | (yy10a << 2) | (yy9a >> 27));
			r[5] = (uint)((yy12a << 28) | (yy11a >> 1));
			r[4] = (uint)((yy13a << 25) | (yy12a >> 4));
			r[3] = (uint)((yy14a << 22) | (yy13a >> 7));
			r[2] = (uint)((yy15a << 19) | (yy14a >> 10));
			r[1] = (uint)((yy16a << 16) | (yy15a >> 13));
			r[0] = (uint)((yy17a << 13) | (yy16a >> 16));
		}

		/// <summary>
		/// Column-wise square of an 8-word value into 16 big-endian words, starting from the least
		/// significant column c15 = a[7]^2. Cross products are summed with their high parts kept in
		/// cy, then doubled, and the diagonal square is added once; carry moves the overflow to the
		/// next column.
		/// </summary>
		private static void SquareComba256(uint[] a, uint[] r)
		{
			ulong t0 = a[0];
			ulong t1 = a[1];
			ulong t2 = a[2];
			ulong t3 = a[3];
			ulong t4 = a[4];
			ulong t5 = a[5];
			ulong t6 = a[6];
			ulong t7 = a[7];
			ulong c15 = t7 * t7;
			ulong c14 = t7 * t6;
			// With a single cross product, doubling is done by taking bit 31 into the carry and
			// shifting the low 31 bits left.
			ulong cy = c14 >> 31;
			c14 = ((c14 & 0x7FFFFFFF) << 1) + (c15 >> 32);
			ulong carry = cy + (c14 >> 32);
			ulong c13 = t7 * t5;
			cy = c13 >> 31;
			c13 = ((c13 & 0x7FFFFFFF) << 1) + carry;
			cy += c13 >> 32;
			c13 = (c13 & GFp.LONG_MASK) + t6 * t6;
			carry = cy + (c13 >> 32);
			ulong c12 = t7 * t4;
			cy = c12 >> 32;
			c12 = (c12 & GFp.LONG_MASK) + t6 * t5;
			cy += c12 >> 32;
			c12 = ((c12 & GFp.LONG_MASK) << 1) + carry;
			carry = (cy << 1) + (c12 >> 32);
			ulong c11 = t7 * t3;
			cy = c11 >> 32;
			c11 = (c11 & GFp.LONG_MASK) + t6 * t4;
			cy += c11 >> 32;
			c11 = ((c11 & GFp.LONG_MASK) << 1) + carry;
			cy = (cy << 1) + (c11 >> 32);
			c11 = (c11 & GFp.LONG_MASK) + t5 * t5;
			carry = cy + (c11 >> 32);
			ulong c10 = t7 * t2;
			cy = c10 >> 32;
			c10 = (c10 & GFp.LONG_MASK) + t6 * t3;
			cy += c10 >> 32;
			c10 = (c10 & GFp.LONG_MASK) + t5 * t4;
			cy += c10 >> 32;
			c10 = ((c10 & GFp.LONG_MASK) << 1) + carry;
			carry = (cy << 1) + (c10 >> 32);
			ulong c9 = t7 * t1;
			cy = c9 >> 32;
			c9 = (c9 & GFp.LONG_MASK) + t6 * t2;
			cy += c9 >> 32;
			c9 = (c9 & GFp.LONG_MASK) + t5 * t3;
			cy += c9 >> 32;
			c9 = ((c9 & GFp.LONG_MASK) << 1) + carry;
			cy = (cy << 1) + (c9 >> 32);
			c9 = (c9 & GFp.LONG_MASK) + t4 * t4;
			carry = cy + (c9 >> 32);
			ulong c8 = t7 * t0;
			cy = c8 >> 32;
			c8 = (c8 & GFp.LONG_MASK) + t6 * t1;
			cy += c8 >> 32;
			c8 = (c8 & GFp.LONG_MASK) + t5 * t2;
			cy += c8 >> 32;
			c8 = (c8 & GFp.LONG_MASK) + t4 * t3;
			cy += c8 >> 32;
			c8 = ((c8 & GFp.LONG_MASK) << 1) + carry;
			carry = (cy << 1) + (c8 >> 32);
			ulong c7 = t6 * t0;
			cy = c7 >> 32;
			c7 = (c7 & GFp.LONG_MASK) + t5 * t1;
			cy += c7 >> 32;
			c7 = (c7 & GFp.LONG_MASK) + t4 * t2;
			cy += c7 >> 32;
			c7 = ((c7 & GFp.LONG_MASK) << 1) + carry;
			cy = (cy << 1) + (c7 >> 32);
			c7 = (c7 & GFp.LONG_MASK) + t3 * t3;
			carry = cy + (c7 >> 32);
			ulong c6 = t5 * t0;
			cy = c6 >> 32;
			c6 = (c6 & GFp.LONG_MASK) + t4 * t1;
			cy += c6 >> 32;
			c6 = (c6 & GFp.LONG_MASK) + t3 * t2;
			cy += c6 >> 32;
			c6 = ((c6 & GFp.LONG_MASK) << 1) + carry;
			carry = (cy << 1) + (c6 >> 32);
			ulong c5 = t4 * t0;
			cy = c5 >> 32;
			c5 = (c5 & GFp.LONG_MASK) + t3 * t1;
			cy += c5 >> 32;
			c5 = ((c5 & GFp.LONG_MASK) << 1) + carry;
			cy = (cy << 1) + (c5 >> 32);
			c5 = (c5 & GFp.LONG_MASK) + t2 * t2;
			carry = cy + (c5 >> 32);
			ulong c4 = t3 * t0;
			cy = c4 >> 32;
			c4 = (c4 & GFp.LONG_MASK) + t2 * t1;
			cy += c4 >> 32;
			c4 = ((c4 & GFp.LONG_MASK) << 1) + carry;
			carry = (cy << 1) + (c4 >> 32);
			ulong c3 = t2 * t0;
			cy = c3 >> 31;
			c3 = ((c3 & 0x7FFFFFFF) << 1) + carry;
			cy += c3 >> 32;
			c3 = (c3 & GFp.LONG_MASK) + t1 * t1;
			carry = cy + (c3 >> 32);
			ulong c2 = t1 * t0;
			cy = c2 >> 31;
			c2 = ((c2 & 0x7FFFFFFF) << 1) + carry;
			carry = cy + (c2 >> 32);
			ulong c1 = t0 * t0 + carry;
			// c1 holds both the second-highest word (low half) and, in its high half, the top word
			// of the square.
			ulong c0 = c1 >> 32;
			r[0] = (uint)c0;
			r[1] = (uint)c1;
			r[2] = (uint)c2;
			r[3] = (uint)c3;
			r[4] = (uint)c4;
			r[5] = (uint)c5;
			r[6] = (uint)c6;
			r[7] = (uint)c7;
			r[8] = (uint)c8;
			r[9] = (uint)c9;
			r[10] = (uint)c10;
			r[11] = (uint)c11;
			r[12] = (uint)c12;
			r[13] = (uint)c13;
			r[14] = (uint)c14;
			r[15] = (uint)c15;
		}
	}
}
