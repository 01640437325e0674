/*
 * Fixed-width unsigned multiprecision arithmetic on uint arrays stored most significant word
 * first: index 0 is the top word and the last index holds the low 32 bits. An instance is sized
 * for n-word numbers. Add, Subtract, Multiply, Square, Divide, SquareRoot and GetNAF work at that
 * width through per-instance scratch buffers, so calls on one instance must not overlap.
 * SquareRoot is built on Divide, Add and ShiftRight, and Divide relies on ShiftLeft, ShiftRight,
 * Mulsub and the word-window Add. The static helpers accept any array length, and IsPrime combines
 * random draws with GFp arithmetic for a Miller-Rabin test.
 */
using System;

namespace Garrevik.Security.Core
{
    sealed partial class BigInt
    {
        /// <summary>
        /// Low 32 bits of a 64-bit accumulator; it masks off the part already moved into a carry.
        /// </summary>
        static readonly ulong LONG_MASK = 0xffffffffL;

        /// <summary>
        /// n-word constants holding 0, 1 and 2. Callers compare against them and copy from them, so
        /// their contents must stay unchanged.
        /// </summary>
        public readonly uint[] zero, one, two;
        /// <summary>
        /// Scratch buffers owned by this instance: the Sqrt ones serve SquareRoot, mnDiv and xnDiv
        /// serve Divide, kNaf and zNaf serve GetNAF. kSqrt and dtSqrt have 2n words to match
        /// Divide's double-width dividend and quotient. xnDiv has one extra top word to catch the
        /// bits pushed up by normalization.
        /// </summary>
        readonly uint[] xnSqrt, pxnSqrt, kSqrt, tSqrt, dtSqrt, mnDiv, xnDiv, kNaf, zNaf;
        /// <summary>
        /// Trial quotient word and its remainder for the current step of Divide.
        /// </summary>
        ulong qhat, rhat;

        /// <summary>
        /// n is the word width that every instance operation assumes; lastIdx indexes the least
        /// significant word.
        /// </summary>
        int n, lastIdx;

        public BigInt(int n)
        {
            this.n = n;
            this.lastIdx = n - 1;

            zero = new uint[n];
            one = new uint[n];
            two = new uint[n];

            // Setting only the last word gives the values 1 and 2 because index 0 is the most
            // significant word.
            one[lastIdx] = 1;
            two[lastIdx] = 2;

            xnSqrt = new uint[n];
            pxnSqrt = new uint[n];
            tSqrt = new uint[n];
            kSqrt = new uint[n << 1];
            dtSqrt = new uint[n << 1];
            xnDiv = new uint[(n << 1) + 1];
            mnDiv = new uint[n];
            kNaf = new uint[n];
            zNaf = new uint[n];
        }

        public void GetRandomNumber(Random rnd, uint[] q, uint[] r)
        {
            // k is the index of the highest word that can hold a bit of q, and only words k to n-1
            // are drawn. Example: a 40-bit q with n = 4 spans 2 words, so k = 2.
            int qlen = BitLength(q);
            int k = n - ((qlen + 31) >> 5);

            // Rejection sampling: draws repeat until 1 < r < q, so the result lies in [2, q - 1].
            do
            {
                for (int i = n - 1; i >= k; i--)
                {
                    // rnd.Next returns a signed value, and the unchecked cast reinterprets its
                    // bits as a uint word.
                    r[i] = unchecked((uint)rnd.Next(Int32.MinValue, Int32.MaxValue));
                }

                // Trims r to q's bit length, which also zeroes any words above k left over from
                // earlier contents.
                Truncate(r, qlen);
            } while (Compare(r, q) >= 0 || Compare(r, one) <= 0);
        }

        public void GetRandomNumber(SecurePRNG rnd, uint[] q, uint[] r)
        {
            int qlen = BitLength(q);
            // Here k is q's word count, so NextIntegers fills the last k words starting at index n
            // - k.
            int k = (qlen + 31) >> 5;

            // Repeats until 0 < r < q; unlike the Random overload, this one accepts 1.
            do
            {
                rnd.NextIntegers(r, n - k, k);
                Truncate(r, qlen);
            } while (Compare(r, q) >= 0 || BigInt.Equals(r, zero));
        }

        /// <summary>
        /// Zeroes every bit of r at position bits and above, whole higher words included.
        /// </summary>
        public static void Truncate(uint[] r, int bits)
        {
            // top indexes the word that holds bit position bits. When bits reaches past the array,
            // top is negative and r is left as it was.
            int top = r.Length - 1 - (bits >> 5);

            if (top >= 0)
            {
                // C# takes shift counts mod 32, so for a multiple of 32 the mask is 0 and the
                // whole word is cleared. That is correct because the word then lies entirely at or
                // above bits. Example: bits = 32 on 4 words gives top = 2, so r[2] and r[0..1] are
                // cleared and r[3] is kept.
                r[top] &= (1u << bits) - 1;
                Array.Clear(r, 0, top);
            }
        }

        /// <summary>
        /// n-word addition from the low word up. It returns the carry out of the top word, 0 or 1.
        /// r may be a or b, since each word is read before it is written.
        /// </summary>
        public uint Add(uint[] a, uint[] b, uint[] r)
        {
            ulong c = 0;

            for (int i = lastIdx; i >= 0; i--)
            {
                // c >> 32 is the previous carry; the sum is at most 1 + 2(2^32 - 1), which fits in
                // 64 bits.
                c = (c >> 32) + a[i] + b[i];
                r[i] = (uint)c;
            }

            return (uint)(c >> 32);
        }

        /// <summary>
        /// n-word subtraction modulo 2^(32n). It returns 0 with no borrow and 0xFFFFFFFF when a
        /// borrow leaves the top word. Example: 0 - 1 gives all-ones words and returns 0xFFFFFFFF.
        /// </summary>
        public uint Subtract(uint[] a, uint[] b, uint[] r)
        {
            long c = 0;

            for (int i = lastIdx; i >= 0; i--)
            {
                // c is signed, so c >> 32 is an arithmetic shift giving 0 or -1, the borrow into
                // this word.
                c = (c >> 32) + a[i] - b[i];
                r[i] = (uint)c;
            }

            return (uint)(c >> 32);
        }

        /// <summary>
        /// Full product of two n-word numbers into r, which needs 2n words, where a[p]*b[q] lands
        /// at r[p+q+1]. It works one column at a time from the low end, and column i sums every
        /// a[i-k]*b[k] whose two indices are in range.
        /// </summary>
        public void Multiply(uint[] a, uint[] b, uint[] r)
        {
            ulong c = 0, t = 0;
            int m = (n << 1) - 2, j, k;

            for (int i = m; i >= 0; i--)
            {
                // k starts at the largest b index that column i allows and j is the smallest, so i
                // - k stays inside a.
                k = (i > lastIdx) ? lastIdx : i;
                j = i - k;
                for (; k >= j; k--)
                {
                    // c keeps the column's low 32 bits plus the new product, and each overflow
                    // moves into t, so neither exceeds 64 bits.
                    c = (c & LONG_MASK) + (ulong)a[i - k] * b[k];
                    t += c >> 32;
                }

                // The column's low word is stored. t's low half then seeds the next column in c,
                // and t keeps only its high half as the carry.
                r[i + 1] = (uint)c;
                c = t;
                t >>= 32;
            }
            // The carry left after column 0 is the top word of the product.
            r[0] = (uint)c;
        }

        /// <summary>
        /// Square of an n-word number into 2n words of r. Each column adds every off-diagonal
        /// product a[i-j]*a[j] with j &lt; i - j once and doubles the sum. When i is even it then
        /// adds the diagonal term a[i/2]^2. Example n = 1: the inner loop never runs and r holds
        /// a[0]^2 across r[0] and r[1].
        /// </summary>
        public void Square(uint[] a, uint[] r)
        {
            int j;
            ulong c = 0, t = 0, u;

            for (int i = (n << 1) - 2; i >= 0; i--)
            {
                // k is the largest j with j < i - j, and d is the smallest j that keeps i - j
                // inside the array.
                int k = ((i + 1) >> 1) - 1, d = i - lastIdx;

                if (d < 0)
                {
                    d = 0;
                }

                u = 0;
                c = 0;

                for (j = k; j >= d; j--)
                {
                    ulong x = c & LONG_MASK;
                    c = x + (ulong)a[i - j] * a[j];
                    u += c >> 32;
                }

                // The low word and the overflow count u are doubled separately, and t, the
                // previous column's carry, is added in.
                c = ((c & LONG_MASK) << 1) + t;
                t = (u << 1) + (c >> 32);

                // Even columns have a middle term a[i/2] squared, which is added once without
                // doubling.
                if ((i & 1) == 0)
                {
                    ulong x = a[i >> 1];
                    c = (c & LONG_MASK) + x * x;
                    t += c >> 32;
                }

                r[i + 1] = (uint)c;
            }
            // Whatever remains in t after column 0 is the top word.
            r[0] = (uint)t;
        }

        /// <summary>
        /// Integer square root by Newton steps x = (k/x + x)/2, starting from x = k/2 and stopping
        /// once x no longer decreases. r receives the last decreasing value, floor of the root.
        /// Example k = 10: x runs 5, 3, 3, so the loop stops and the result is 3.
        /// </summary>
        public void SquareRoot(uint[] k, uint[] r)
        {
            // initial guess
            ShiftRight(k, 0, 1, xnSqrt);
            Utils.Copy(k, pxnSqrt);
            Utils.Copy(k, kSqrt);

            while (true)
            {
                // k/xn
                Divide(kSqrt, xnSqrt, dtSqrt, null);

                // Divide leaves a 2n-word quotient in dtSqrt, and its low n words are k / xn.
                Array.Copy(dtSqrt, n, tSqrt, 0, n);

                // (k/xn + xn) / 2
                uint carry = Add(tSqrt, xnSqrt, xnSqrt);
                // The carry of the sum is shifted back in as the high word, so halving a sum that
                // overflowed n words stays exact.
                ShiftRight(xnSqrt, carry, 1, xnSqrt);

                // Stops when the new estimate is not below the previous one, which is kept as the
                // result.
                if (Compare(pxnSqrt, xnSqrt) <= 0)
                {
                    break;
                }

                Utils.Copy(xnSqrt, pxnSqrt);
            }

            Utils.Copy(pxnSqrt, r);
        }

        /// <summary>
        /// Long division: q (2n words) receives the quotient and r (n words) the remainder, and
        /// either may be null to skip it. Both operands are normalized so the divisor's top word
        /// has its high bit set. Each quotient word is then estimated from two dividend words,
        /// refined with the divisor's second word and confirmed by a multiply-subtract. b must be
        /// nonzero.
        /// </summary>
        public void Divide(uint[] a, uint[] b, uint[] q, uint[] r)
        {
            // This local n is the divisor's significant word count and shadows the field; this.n
            // is the full width.
            int n = Utils.WordLength(b);

            Utils.Copy(a, xnDiv);
            Utils.Copy(b, mnDiv);
            // k indexes the divisor's top significant word inside mnDiv.
            int i, j, k = this.n - n;

            if (q != null)
            {
                Utils.Copy(zero, q);
            }

            // normalize
            int shift = 32 - BitLength(mnDiv[k]);

            if (shift > 0)
            {
                // xnDiv's extra top word takes the dividend's overflow, so no bits are lost as
                // long as a fits in 2n words.
                ShiftLeft(xnDiv, shift, xnDiv);
                ShiftLeft(mnDiv, shift, mnDiv);
            }

            // One step per dividend position j; the step divides the word pair at j and j+1 by the
            // divisor's top word.
            for (i = ((this.n << 1) - n + 1), j = 0; j < i; j++)
            {
                ulong temp = ((ulong)xnDiv[j] << 32 | xnDiv[j + 1]);

                // Trial quotient digit from the top two dividend words. It can be as large as 2^32
                // + 1 and is corrected below.
                qhat = temp / mnDiv[k];
                rhat = temp % mnDiv[k];

                // A zero digit needs no subtraction, and q was already zeroed.
                if (qhat == 0)
                {
                    continue;
                }

                if (n > 1)
                {
                    // The estimate is too large if it does not fit a word, or if the divisor's
                    // second word shows it overshooting the next dividend word. At most two
                    // decrements follow, and the second check runs only while rhat still fits in a
                    // word.
                    if (qhat >= 0x100000000L || qhat * mnDiv[k + 1] > ((rhat << 32) | xnDiv[j + 2]))
                    {
                        --qhat;
                        rhat += mnDiv[k];
                        if (rhat < 0x100000000L && (qhat == 0x100000000L || qhat * mnDiv[k + 1] > ((rhat << 32) | xnDiv[j + 2])))
                        {
                            --qhat;
                        }
                    }
                }

                // Subtracts qhat times the divisor from the window at xnDiv[j]. If that went
                // negative, qhat was still one too large, so the divisor is added back once.
                if (!Mulsub(xnDiv, j, qhat, mnDiv, k))
                {
                    Add(xnDiv, j, mnDiv, k);
                    qhat--;
                }

                if (q != null)
                {
                    // Quotient word for step j; with a one-word divisor it lands at index j.
                    q[j + n - 1] = (uint)qhat;
                }
            }

            // unnormalize
            if (r != null)
            {
                if (shift > 0)
                {
                    // Undoes the normalization. The remainder then sits in the low n words of
                    // xnDiv, from index this.n + 1.
                    ShiftRight(xnDiv, 0, shift, xnDiv);
                }

                Array.Copy(xnDiv, this.n + 1, r, 0, this.n);
            }
        }

        /// <summary>
        /// Subtracts qhat times v[vIdx..lastIdx] from the window u[uIdx..uIdx + n - vIdx], which is
        /// one word longer than the divisor part, so the top word at uIdx absorbs the final carry
        /// and borrow. Returns false when that top word wrapped, meaning the window went negative.
        /// </summary>
        private bool Mulsub(uint[] u, int uIdx, ulong qhat, uint[] v, int vIdx)
        {
            ulong carry = 0, borrow = 0;
            int lenV = lastIdx, lenU = n - vIdx + uIdx;

            while (lenV >= vIdx)
            {
                // Each step combines the product, the high half of the previous product and the
                // previous borrow, taken from bit 63 of the wrapped difference.
                carry = (((ulong)v[lenV] * qhat) + (carry >> 32) + (borrow >> 63));
                borrow = (ulong)u[lenU] - (carry & LONG_MASK);
                u[lenU] = (uint)borrow;
                lenV--;
                lenU--;
            }

            borrow = ((ulong)u[lenU] - (carry >> 32) - (borrow >> 63));
            u[lenU] = (uint)borrow;

            // A wrapped subtraction leaves a value near 2^64, far above 0x7fffffff.
            return borrow <= 0x7fffffff;
        }

        /// <summary>
        /// The mirror of Mulsub: adds v[vIdx..] into the same words of u, carrying into u[uIdx].
        /// The carry out of u[uIdx] is dropped.
        /// </summary>
        private void Add(uint[] u, int uIdx, uint[] v, int vIdx)
        {
            ulong carry = 0;
            // lenU starts at the same low word as in Mulsub, so this addition lines up with the
            // window Mulsub changed.
            int lenV = lastIdx, lenU = n - vIdx + uIdx;

            while (lenV >= vIdx)
            {
                carry = (ulong)u[lenU] + v[lenV] + (carry >> 32);
                u[lenU] = (uint)carry;
                lenV--;
                lenU--;
            }

            u[lenU] += (uint)(carry >> 32);
        }

        /// <summary>
        /// Width-w non-adjacent form of k: naf[i] is the digit of 2^i, 0 or odd with |digit| &lt;
        /// 2^(w-1). Every entry of naf is written, zeros above the top digit. k is left as it was.
        /// </summary>
        public void GetNAF(uint[] k, int w, int[] naf)
        {
            // mask selects the low w bits, and zNaf holds 2^w, the amount added when a digit is
            // negative.
            uint mask = (1u << w) - 1, carry = 0;

            Utils.Copy(k, kNaf);
            Utils.Copy(zero, zNaf);
            zNaf[lastIdx] = 1u << w;

            for (int i = 0; i < naf.Length; i++)
            {
                int d = 0;

                if ((kNaf[lastIdx] & 1) != 0)
                {
                    // k - d clears the low w bits; a negative digit then adds 2^w, whose carry out
                    // of n words is shifted back in below.
                    d = (int)(kNaf[lastIdx] & mask);
                    kNaf[lastIdx] &= ~mask;

                    // Digits of 2^(w-1) or more are taken as negative. Example w = 2, k = 7: the
                    // digits come out -1, 0, 0, 1, since 7 = 8 - 1.
                    if (d >= 1 << (w - 1))
                    {
                        d -= 1 << w;
                        carry = Add(kNaf, zNaf, kNaf);
                    }
                }

                naf[i] = d;
                // Halving after each digit brings the next bit of k to the bottom. carry is 0
                // unless adding 2^w overflowed n words.
                ShiftRight(kNaf, carry, 1, kNaf);
                carry = 0;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        // HAC 4.24 Miller-Rabin primality test p.142

        public static bool IsPrime(uint[] n)
        {
            // The candidate's own length sets the width here, not an instance field.
            int length = n.Length, lastIdx = n.Length - 1;

            // One-word values 0 to 3 are answered directly.
            if (length == 1)
            {
                if (n[lastIdx] == 0 || n[lastIdx] == 1)
                {
                    return false;
                }

                if (n[lastIdx] == 2 || n[lastIdx] == 3)
                {
                    return true;
                }
            }

            GFp gfp = new GFp(n);
            BigInt bigInt = gfp.bigInt;
            uint[] a = new uint[length];
            uint[] m = new uint[length];
            uint[] r1 = new uint[length];
            uint[] r2 = new uint[length];
            // a = n - 1; it is both the bound for random bases and the value a round must reach.
            bigInt.Subtract(n, bigInt.one, a);
            Utils.Copy(a, r1);

            int k = 0;
            // Writes n - 1 as 2^k times r1 with r1 odd.
            while (GetBit(r1, k) == 0)
            {
                k++;
            }

            // k == 0 means n - 1 is odd, so n is even and is rejected.
            if (k == 0)
            {
                return false;
            }

            ShiftRight(r1, 0, k, r1);
            Random rnd = new Random();

            // 50 rounds, each with a random base r2 in [2, n - 2] and m = r2^r1 computed through
            // gfp.
            for (int i = 0, j; i < 50; i++)
            {
                bigInt.GetRandomNumber(rnd, a, r2);
                gfp.ModPow(r2, r1, m);

                // m equal to 1 or n - 1 passes the round. Otherwise m is squared up to k - 1
                // times: reaching 1 first shows n composite, and so does never reaching n - 1.
                if (!BigInt.Equals(m, bigInt.one) && !BigInt.Equals(m, a))
                {
                    j = 0;
                    while (++j < k && !BigInt.Equals(m, a))
                    {
                        gfp.Square(m, m);

                        if (BigInt.Equals(m, bigInt.one))
                        {
                            return false;
                        }
                    }

                    if (j == k && !BigInt.Equals(m, a))
                    {
                        return false;
                    }
                }
            }

            // Every round passed; Miller-Rabin can still accept a composite, with a chance that
            // shrinks with each independent round.
            return true;
        }

        ////////////////////////////////////////////////////////////////////////////////
        // ShiftLeft, ShiftRight

        public static uint ShiftLeft(uint[] y, int shift, uint[] r)
        {
            // Shifts y left by shift bits into r of the same length. For shifts under 32 bits, it
            // returns the bits pushed out of the top word.
            int shiftWords = shift >> 5;
            uint hiWord = 0;
            int n = y.Length, lastPos = n - 1;

            // A whole-word shift is a plain word move; hiWord is then the word that moved just
            // above r's top.
            if ((shift & 31) == 0)
            {
                int i;

                if (shiftWords > 0 && shiftWords <= n)
                {
                    hiWord = y[shiftWords - 1];
                }

                for (i = shiftWords; i <= lastPos; i++)
                {
                    r[i - shiftWords] = y[i];
                }
            }
            else
            {
                int i;

                if (shiftWords < n)
                {
                    // C# takes shift counts mod 32, so >> (-shift) shifts right by 32 minus the
                    // bit offset, giving the bits that cross into the neighbouring word. Example
                    // shift = 5: words move << 5 and >> 27.
                    hiWord = y[shiftWords] >> (-shift);
                }

                for (i = shiftWords; i < lastPos; i++)
                {
                    r[i - shiftWords] = (y[i] << shift) | (y[i + 1] >> (-shift));
                }

                if (shiftWords <= lastPos)
                {
                    r[lastPos - shiftWords] = (y[lastPos] << shift);
                }
            }

            // Clears the vacated low words.
            int j = lastPos;
            while (j > lastPos - shiftWords && j > 0)
            {
                r[j--] = 0;
            }

            return hiWord;
        }

        public static void ShiftRight(uint[] y, uint hiWord, int shift, uint[] r)
        {
            // Shifts y right by shift bits into r of the same length, filling the vacated top from
            // hiWord. Example shift = 1 with hiWord = 1 sets the top bit, which is how callers
            // shift a carry back in.
            int shiftWords = shift >> 5, n = y.Length, lastPos = n - 1;

            if ((shift & 31) == 0)
            {
                int i;
                // Runs from the high index down, so in place each word is read before it is
                // overwritten.
                for (i = lastPos - shiftWords; i >= 0; i--)
                {
                    r[i + shiftWords] = y[i];
                }

                if (shiftWords > 0 && shiftWords <= n)
                {
                    r[shiftWords - 1] = hiWord;
                }
            }
            else
            {
                int i;
                for (i = lastPos - shiftWords; i > 0; i--)
                {
                    r[i + shiftWords] = (y[i] >> shift) | (y[i - 1] << (-shift));
                }

                if (shiftWords < n)
                {
                    r[shiftWords] = (y[0] >> shift) | (hiWord << (-shift));
                }

                if (shiftWords > 0)
                {
                    r[shiftWords - 1] = (hiWord >> shift);
                }
            }

            // Zeroes the words above the slot that received hiWord.
            int j = 0;
            while (j < shiftWords - 1 && j < n)
            {
                r[j++] = 0;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        // Bit length

        public static int BitLength(uint[] a)
        {
            // The first nonzero word from the top decides, and an all-zero array gives 0. Example:
            // [0, 5] gives 0 * 32 + 3 = 3.
            for (int i = 0, n = a.Length; i < n; ++i)
            {
                if (a[i] != 0)
                {
                    return ((a.Length - i - 1) << 5) + BitLength(a[i]);
                }
            }

            return 0;
        }

        public static int BitLength(uint a)
        {
            // Five-level comparison tree: 0 gives 0, and any value with the top bit set gives 32.
            if (a >= 0x00010000)
            {
                if (a >= 0x01000000)
                {
                    if (a >= 0x10000000)
                    {
                        if (a >= 0x40000000)
                        {
                            if (a >= 0x80000000)
                            {
                                return 32;
                            }
                            else
                            {
                                return 31;
                            }
                        }
                        else
                        {
                            if (a >= 0x20000000)
                            {
                                return 30;
                            }
                            else
                            {
                                return 29;
                            }
                        }
                    }
                    else
                    {
                        if (a >= 0x04000000)
                        {
                            if (a >= 0x08000000)
                            {
                                return 28;
                            }
                            else
                            {
                                return 27;
                            }
                        }
                        else
                        {
                            if (a >= 0x02000000)
                            {
                                return 26;
                            }
                            else
                            {
                                return 25;
                            }
                        }
                    }
                }
                else
                {
                    if (a >= 0x00100000)
                    {
                        if (a >= 0x00400000)
                        {
                            if (a >= 0x00800000)
                            {
                                return 24;
                            }
                            else
                            {
                                return 23;
                            }
                        }
                        else
                        {
                            if (a >= 0x00200000)
                            {
                                return 22;
                            }
                            else
                            {
                                return 21;
                            }
                        }
                    }
                    else
                    {
                        if (a >= 0x00040000)
                        {
                            if (a >= 0x00080000)
                            {
                                return 20;
                            }
                            else
                            {
                                return 19;
                            }
                        }
                        else
                        {
                            if (a >= 0x00020000)
                            {
                                return 18;
                            }
                            else
                            {
                                return 17;
                            }
                        }
                    }
                }
            }
            else
            {
                if (a >= 0x00000100)
                {
                    if (a >= 0x00001000)
                    {
                        if (a >= 0x00004000)
                        {
                            if (a >= 0x00008000)
                            {
                                return 16;
                            }
                            else
                            {
                                return 15;
                            }
                        }
                        else
                        {
                            if (a >= 0x00002000)
                            {
                                return 14;
                            }
                            else
                            {
                                return 13;
                            }
                        }
                    }
                    else
                    {
                        if (a >= 0x00000400)
                        {
                            if (a >= 0x00000800)
                            {
                                return 12;
                            }
                            else
                            {
                                return 11;
                            }
                        }
                        else
                        {
                            if (a >= 0x00000200)
                            {
                                return 10;
                            }
                            else
                            {
                                return 9;
                            }
                        }
                    }
                }
                else
                {
                    if (a >= 0x00000010)
                    {
                        if (a >= 0x00000040)
                        {
                            if (a >= 0x00000080)
                            {
                                return 8;
                            }
                            else
                            {
                                return 7;
                            }
                        }
                        else
                        {
                            if (a >= 0x00000020)
                            {
                                return 6;
                            }
                            else
                            {
                                return 5;
                            }
                        }
                    }
                    else
                    {
                        if (a >= 0x00000004)
                        {
                            if (a >= 0x00000008)
                            {
                                return 4;
                            }
                            else
                            {
                                return 3;
                            }
                        }
                        else
                        {
                            if (a >= 0x00000002)
                            {
                                return 2;
                            }
                            else
                            {
                                if (a >= 0x00000001)
                                {
                                    return 1;
                                }
                                else
                                {
                                    return 0;
                                }
                            }
                        }
                    }
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        // GetBit

        public static int GetBit(uint[] x, int bit)
        {
            // Bit 0 is the low bit of the last word, and negative or out-of-range positions read
            // as 0.
            int n = x.Length, t = bit >> 5;

            if (bit < 0 || t >= n)
            {
                return 0;
            }

            // Sign extension from the int cast is harmless, since only bit 0 of the shifted value
            // is kept; the shift count is taken mod 32.
            return ((int)x[n - 1 - t] >> bit) & 1;
        }

        ////////////////////////////////////////////////////////////////////////////////
        // Equals

        public static int Compare(uint[] a, uint[] b)
        {
            // Compares by value across arrays of any length and returns -1, 0 or 1. Leading zero
            // words are skipped, the longer significant part wins, and equal lengths are compared
            // word by word from the top.
            int aLen = Utils.WordLength(a), bLen = Utils.WordLength(b);

            if (aLen != bLen)
            {
                return (aLen > bLen) ? 1 : -1;
            }
            else
            {
                // a1 and b1 point at each array's first significant word; equal counts make both
                // walks end together.
                int alast = a.Length, a1 = a.Length - aLen, b1 = b.Length - bLen;

                while (a1 < alast)
                {
                    if (a[a1] != b[b1])
                    {
                        return (a[a1] > b[b1]) ? 1 : -1;
                    }

                    a1++;
                    b1++;
                }
            }

            return 0;
        }

        public static bool Equals(uint[] a, uint[] b)
        {
            int aLen = Utils.WordLength(a), bLen = Utils.WordLength(b);

            if (aLen != bLen)
            {
                return false;
            }
            else
            {
                int alast = a.Length, a1 = a.Length - aLen, b1 = b.Length - bLen;

                while (a1 < alast)
                {
                    if (a[a1] != b[b1])
                    {
                        return false;
                    }

                    a1++;
                    b1++;
                }
            }

            return true;
        }

        /// <summary>
        /// Arrays match only with the same length and the same bytes, and the check returns at the
        /// first difference.
        /// </summary>
        public static bool Equals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = a.Length - 1; i >= 0; i--)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        ////////////////////////////////////////////////////////////////////////////////
        // GetHashCode

        public static int GetHashCode(uint[] a)
        {
            // Polynomial hash with multiplier 31, folding the words in from the low end.
            uint hashCode = 0;
            for (int i = a.Length - 1; i >= 0; i--)
            {
                hashCode = 31 * hashCode + a[i];
            }
            return (int)hashCode;
        }
    }
}
