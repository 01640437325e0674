/*
 * Performs point arithmetic on curves y^2 = x^3 + ax + b over the prime field in gf, with
 * parameters taken from GOST3410ECParams. Points are handled in Jacobian coordinates inside gf's
 * internal domain. DoublePoint and AddPoint form the core and ToAffine converts results back,
 * while Multiply drives them to compute mP, or mP + nQ in one shared doubling chain. Each scalar
 * is added either from a signed width-5 window table built per call or from a comb table attached
 * to the point by SetPrecomp, which can be exported to bytes and imported again. All work goes
 * through per-instance scratch buffers, so calls on one instance must not overlap.
 */
using System;

namespace Garrevik.Security.Core
{
    internal sealed class ECurve
    {
        
        public GFp        gf;

        /// <summary>
        /// Field elements and scalars are n 32-bit words (256 bits); AdditionStep reads bit 0 from
        /// the last word, so word n-1 holds the lowest bits.
        /// </summary>
        private static readonly int n = 8;
    
        private readonly uint[] a;

        private readonly uint[] b;

        /// <summary>
        /// The point at infinity, written as (0, 0, 1); DoublePoint yields it for a zero y,
        /// AddPoint yields it for P + (-P), and AddPoint and ToAffine test for it by comparison.
        /// </summary>
        public readonly ECPoint ZERO;
        
        /// <summary>
        /// Scratch for IsOnCurve; the constructor also borrows t1OnCrv for the isSpecialA test.
        /// </summary>
        private readonly uint[] t1OnCrv; 
        private readonly uint[] t2OnCrv;
        private readonly uint[] t3OnCrv; 
        private readonly uint[] t4OnCrv;
       
        private readonly uint[] t1Double; 
        private readonly uint[] t2Double;
        private readonly uint[] t3Double; 
        private readonly uint[] t4Double;
       
        private readonly uint[] t1Add;
        private readonly uint[] t2Add;
        private readonly uint[] t3Add;
        private readonly uint[] t4Add;
        
        private readonly uint[] t1Aff;
        private readonly uint[] t2Aff;

        /// <summary>
        /// Selects the shorter doubling formula in DoublePoint.
        /// </summary>
        private readonly bool isSpecialA;

        /// <summary>
        /// Signed NAF digit buffers of n*32 + 1 = 257 entries, one more than the bit count because
        /// a NAF can be one digit longer than its scalar.
        /// </summary>
        private readonly int[] nafP;
        private readonly int[] nafQ;

        /// <summary>
        /// Width 5 gives tables of 1 &lt;&lt; 3 = 8 odd multiples (P, 3P, ..., 15P), matching NAF
        /// digits ±1 to ±15.
        /// </summary>
        private static readonly int WINDOW_WIDTH = 5;

        private readonly ECPoint[] winCompP;
        private readonly ECPoint[] winCompQ;

        /// <summary>
        /// Holds the caller's P in the internal domain, so Multiply can compare it with the cached
        /// winCompP[0] before rebuilding that table.
        /// </summary>
        private readonly ECPoint PI;
        private readonly ECPoint tmpPoint;
        private readonly uint[][] tmpWinPrec;
        

        public  ECurve(GOST3410ECParams  param) 
        {
            gf = new GFp(param.GetInternalP(), true); 
            a = new uint[n]; 
            b = new uint[n]; 

            Utils.Copy(param.GetInternalA(), a); 
            Utils.Copy(param.GetInternalB(), b);

            // a and b are converted once here so that every later formula can mix them with
            // internal-domain values.
            gf.ToInternalDomain(a, a);
            gf.ToInternalDomain(b, b);
            
            t1OnCrv = new uint[n];
            t2OnCrv = new uint[n];
            t3OnCrv = new uint[n];
            t4OnCrv = new uint[n];

            t1Double = new uint[n];
            t2Double = new uint[n];
            t3Double = new uint[n];
            t4Double = new uint[n];

            t1Add = new uint[n];
            t2Add = new uint[n];
            t3Add = new uint[n];
            t4Add = new uint[n];

            t1Aff = new uint[n];
            t2Aff = new uint[n];

            gf.bigInt.Subtract(gf.GetOrder(), a, t1OnCrv);
            // Set when gf.GetOrder() minus the stored a has bit length 2 and the last word is 3,
            // that is, when the difference is exactly 3.
            isSpecialA = (BigInt.BitLength(t1OnCrv)==2) && (t1OnCrv[n-1]==0x3);
      

            nafP = new int[(n << 5) + 1];
            nafQ = new int[(n << 5) + 1];

            ZERO = new ECPoint(gf.zero, gf.zero, gf.one);

            PI = new ECPoint(gf.zero, gf.zero, gf.one);
            tmpPoint = new ECPoint(gf.zero, gf.zero, gf.one);
            // Seven buffers, one for each window entry 1 to 7 that GetWinPrecomp batch-converts to
            // affine.
            tmpWinPrec = new uint[(1<<(WINDOW_WIDTH-2))-1][];
            for (int i = (1<<(WINDOW_WIDTH-2))-2; i >= 0 ; i--)
            {
                tmpWinPrec[i] = new uint[n];
            }
            winCompP = new ECPoint[1 << WINDOW_WIDTH-2];
            winCompQ = new ECPoint[1 << WINDOW_WIDTH-2];
            for (int i = winCompP.Length-1; i >= 0; i--)
            {
               winCompP[i] = new ECPoint(gf.zero, gf.zero, gf.one);
               winCompQ[i] = new ECPoint(gf.zero, gf.zero, gf.one);
            }
            
        }

        /// <summary>
        /// Expects affine coordinates in the standard domain and ignores z; it checks that y^2 -
        /// x(x^2 + a) - b is zero in the internal domain.
        /// </summary>
        public bool  IsOnCurve(ECPoint P)
        {
            gf.ToInternalDomain(P.x, t3OnCrv);
            gf.ToInternalDomain(P.y, t4OnCrv);
            gf.Square(t4OnCrv, t1OnCrv);//y^2
            gf.Square(t3OnCrv, t2OnCrv);//x^2
            gf.Add(t2OnCrv,a,t2OnCrv);//x^2+a
            gf.Multiply(t2OnCrv,t3OnCrv,t2OnCrv);//x^3+ax	
		    gf.Subtract(t1OnCrv,t2OnCrv,t1OnCrv);//y^2-x^3-ax
            gf.Subtract(t1OnCrv,b,t1OnCrv);//y^2-x^3-ax-b
            if (BigInt.Equals(t1OnCrv, gf.zero)) return true;
            else return false;
        }

       

        /// <summary>
        /// Jacobian doubling; res may be P itself, because every coordinate of P is last read
        /// before the matching coordinate of res is written.
        /// </summary>
        private void DoublePoint(ECPoint P, ECPoint res)
        {
            // A zero y covers both ZERO and points of order two; either doubles to the point at
            // infinity.
            if  (BigInt.Equals(P.y, gf.zero))
            {
                    Utils.Copy(gf.zero, res.x);
                    Utils.Copy(gf.zero, res.y);
                    Utils.Copy(gf.one, res.z);
                    return;
            }
            gf.Square(P.y, t1Double);//Y1^2
            gf.Multiply(P.x, t1Double, t2Double);//X1*Y1^2
            gf.Add(t2Double, t2Double, t2Double);//g=2*X1*Y1^2
            gf.Add(t2Double, t2Double, t2Double);//g=4*X1*Y1^2

            // Here 3X^2 + aZ^4 is computed as 3(X + Z^2)(X - Z^2), which equals it when a is -3
            // and saves one squaring and the multiplication by a.
            if (isSpecialA)
            {
                gf.Square(P.z, t4Double);
                gf.Add(P.x, t4Double, t3Double);
                gf.Subtract(P.x, t4Double, t4Double);
                gf.Multiply(t3Double, t4Double, t3Double);
                gf.Add(t3Double, t3Double, t4Double);
                gf.Add(t3Double, t4Double, t3Double);
            }
            else
            {
                gf.Square(P.x, t3Double);//X1^2
                gf.Add(t3Double, t3Double, t4Double);//2*X1^2
                gf.Add(t3Double, t4Double, t3Double);//3*X1^2
                gf.Square(P.z, t4Double);
                gf.Square(t4Double, t4Double);//Z1^4
                gf.Multiply(t4Double, a, t4Double);//a*Z1^4
                gf.Add(t3Double, t4Double, t3Double);//X1^2*3+a*Z1^4
            }
            // X3 = M^2 - 2S, where M is in t3Double and S = 4XY^2 is in t2Double; t3Double and
            // t2Double must stay intact until Y3 is formed below.
            gf.Square(t3Double, res.x);// (X1^2*3+a*Z1^4)^2
            gf.Subtract(res.x, t2Double, res.x);//(X1^2*3+a*Z1^4)^2-4*X1*Y1^2
            gf.Subtract(res.x, t2Double, res.x);//(X1^2*3+a*Z1^4)^2-8*X1*Y1^2
       
        
            gf.Multiply(P.y, P.z, res.z);//Y1*Z1
            gf.Add(res.z, res.z, res.z);//2*Y1*Z1
        
       
        
        
            gf.Square(t1Double, t1Double);//Y1^4
            gf.Add(t1Double, t1Double, t1Double);//2*Y1^4
            gf.Add(t1Double, t1Double, t1Double);//4*Y1^4
            gf.Add(t1Double, t1Double, res.y);//8*Y1^4
            gf.Subtract(t2Double, res.x, t1Double);//4*X1*Y1^2-X3
            gf.Multiply(t3Double, t1Double, t1Double);//(3*X1^2+a*Z1^4)*(4*X1*Y1^2-X3)   
            gf.Subtract(t1Double, res.y, res.y);//(3*X1^2+a*Z1^4)*(4*X1*Y1^2-X3)-8*Y1^4
        }
        /// <summary>
        /// Mixed addition of Jacobian P and affine Q (Q.z is never read), negating Q when sign is
        /// -1; res may be P, since P.x, P.y and P.z are each last read before res overwrites them.
        /// </summary>
        private void AddPoint(ECPoint P, ECPoint Q, int sign,ECPoint res) 
        {
            if ( P.Equals(ZERO))
            {
                Utils.Copy(Q.x, res.x);
                Utils.Copy(Q.y, res.y);
                Utils.Copy(Q.z, res.z);
                // Negation is y -> gf.GetOrder() - y; with sign -1 and P at infinity the result is
                // -Q.
                if (sign == -1) gf.bigInt.Subtract(gf.GetOrder(), res.y, res.y); 
                return;
            }
            if (Q.Equals(ZERO))
            {
                Utils.Copy(P.x, res.x);
                Utils.Copy(P.y, res.y);
                Utils.Copy(P.z, res.z);
                return;
            }

            gf.Square(P.z, t2Add);//Z1^2
            gf.Multiply(Q.x, t2Add, t1Add);//x2*Z1^2
            gf.Subtract(t1Add, P.x, t1Add);//x2*Z1^2-x1
            gf.Multiply(t2Add, P.z, t2Add);//Z1^3
            gf.Multiply(Q.y, t2Add, t2Add);//y2*Z1^3
            // Negating S2 = y2*Z1^3 here gives the same result as adding -Q.
            if (sign == -1)  gf.bigInt.Subtract(gf.GetOrder(), t2Add, t2Add); 
            gf.Add(t2Add, P.y, t3Add);//y2*Z1^3+y1

            
            // H = x2*Z1^2 - x1 is zero and S2 + y1 is zero, so Q is -P and the sum is the point at
            // infinity.
            if (BigInt.Equals(t1Add,gf.zero) && BigInt.Equals(t3Add,gf.zero))
            {
                Utils.Copy(gf.zero, res.x);
                Utils.Copy(gf.zero, res.y);
                Utils.Copy(gf.one, res.z);
                return;
            }
            gf.Subtract(t2Add, P.y, t2Add);//y2*Z1^3-y1     
            // H is zero and R = S2 - y1 is zero, so the points coincide and the addition formula
            // would break down; doubling is used instead.
            if (BigInt.Equals(t1Add,gf.zero) && BigInt.Equals(t2Add,gf.zero))
            {
                DoublePoint(P, res);
                return;
            }
            gf.Square(t1Add, t3Add);//(x2*Z1^2-x1)^2
            gf.Multiply(t1Add,t3Add,t4Add);//(x2*Z1^2-x1)^3
            gf.Multiply(P.x,t3Add,t3Add);//x1*(x2*Z1^2-x1)^2
            gf.Square(t2Add, res.x);//(y2*Z1^3-y1)^2
            gf.Subtract(res.x, t4Add, res.x);//(y2*Z1^3-y1)^2-(x2*Z1^2-x1)^3
            gf.Multiply(t4Add, P.y, res.y);//(x2*Z1^2-x1)^3*y1
            gf.Add(t3Add,t3Add,t4Add);//2* x1*(x2*Z1^2-x1)^2
            gf.Subtract(res.x, t4Add, res.x);//(y2*Z1^3-y1)^2-(x2*Z1^2-x1)^3-2* x1*(x2*Z1^2-x1)^2
            gf.Subtract(t3Add, res.x, t4Add);//(x1*(x2*Z1^2-x1)^2 - res.x)
            gf.Multiply(t2Add,t4Add,t4Add);//(y2*Z1^3-y1)*(x1*(x2*Z1^2-x1)^2 - res.x)
            gf.Subtract(t4Add, res.y, res.y);////(y2*Z1^3-y1)*(x1*(x2*Z1^2-x1)^2 - res.x)-(x2*Z1^2-x1)^3*y1
            gf.Multiply(P.z,t1Add,res.z);//Z1*(x2*Z1^2-x1)
        
        }

        /// <summary>
        /// Converts in place: x = X/Z^2 and y = Y/Z^3 using one inversion, then sets z to the
        /// internal one; ZERO only has its z reset.
        /// </summary>
        private void ToAffine(ECPoint P)
        {
            if (P.Equals(ZERO))
            {
                Utils.Copy(gf.one, P.z);
                return;
            }
            gf.Invert(P.z,t1Aff);//1/Z
            
            gf.Multiply(P.y, t1Aff,P.y);//Y/Z
            gf.Square(t1Aff,t1Aff);//1/Z^2
            gf.Multiply(P.x, t1Aff, P.x);//X/Z^2
            gf.Multiply(P.y, t1Aff, P.y);//Y/Z^3
            Utils.Copy(gf.one, P.z);
        }

        /// <summary>
        /// Converts array[off .. off+len-1] to affine with a single inversion; k needs len buffers
        /// of n words, and every Z must be nonzero because their product is inverted.
        /// </summary>
        private void ToAffine(ECPoint[] array, int off, int len, uint[][] k)
        {

            Utils.Copy(array[off].z, k[0]);//Z1
            for (int i = 1; i < len; i++)
            {
                // k[i] becomes the running product z0*...*zi of the entries' Z values.
                gf.Multiply(array[i+off].z, k[i-1], k[i]);//z[i]*k[i-1]
            }

            // For len 3, k = [z0, z0z1, z0z1z2] and t = 1/(z0z1z2); step i=2 gives k[2] = t*k[1] =
            // 1/z2 and t = 1/(z0z1), step i=1 gives k[1] = 1/z1 and t = 1/z0.
            gf.Invert(k[len-1], t2Aff);
            for (int i = len-1; i > 0; i--)
            {
                gf.Multiply(t2Aff,k[i-1],k[i]);//1/z[i]
		        gf.Multiply(t2Aff,array[i+off].z,t2Aff);//1/z[i-1]
            }
            Utils.Copy(t2Aff,k[0]);//1/Z1

            // With k[i] = 1/Z, y is multiplied by 1/Z, k[i] is squared, then x gets 1/Z^2 and y
            // gets a further 1/Z^2, giving Y/Z^3.
            for (int i = 0; i < len; i++)
            {
                // ---- x[i]*=(1/z[i])^2
                gf.Multiply(array[i+off].y,k[i],array[i+off].y);
                gf.Square(k[i], k[i]);
                gf.Multiply(array[i+off].x,k[i],array[i+off].x);
                gf.Multiply(array[i+off].y,k[i],array[i+off].y);
                Utils.Copy(gf.one,array[i+off].z);
            }
        }

        public void Multiply(ECPoint P, uint[] k,  ECPoint R)
        {
             
             Multiply(P,  k, null, null, R);
        }

        /// <summary>
        /// Computes R = mP + nQ, where Q and n may be null; P and Q are given in the standard
        /// domain and R is returned affine in the standard domain, with z converted from the
        /// internal one.
        /// </summary>
        public void Multiply (ECPoint P,uint[] m, ECPoint Q, uint[] n,ECPoint R)
        {
             ECPoint[] Pprec = null;
             ECPoint[] Qprec = null;
             
             int lm = BigInt.BitLength(gf.GetOrder());
             int lambda;
           
                
             int addStepP=0;
             int addStepQ=0;

             int combStepP=0;
             int combStepQ=0;

             int combWidthP=0;
             int combWidthQ=0;

       

             if ((P != null)) Pprec = P.GetPrecomp();
             if ((Q != null)) Qprec = Q.GetPrecomp();


             // Without a comb table, the scalar is recoded to NAF and the loop runs over its bit
             // length.
             if ((P != null) && (Pprec == null))
             {
                        gf.bigInt.GetNAF(m, WINDOW_WIDTH, nafP);
                        addStepP= BigInt.BitLength(m);
                        
                        gf.ToInternalDomain(P.x, PI.x);
                        gf.ToInternalDomain(P.y, PI.y);
                        // The window table is rebuilt only when P differs from the point cached by
                        // the previous call.
                        if (!(PI.Equals(winCompP[0]))) GetWinPrecomp(P, winCompP);
             }
             if ((Q != null) && (Qprec == null))
             {
                        gf.bigInt.GetNAF(n, WINDOW_WIDTH, nafQ);
                        addStepQ = BigInt.BitLength(n);
                        // Q's window table is rebuilt on every call.
                        GetWinPrecomp(Q, winCompQ);
             }

             if (P != null && (Pprec != null))
             {

                 // The comb width is log2 of the table size: 16 entries give BitLength(16) - 1 =
                 // 4, and a 256-bit order gives combStep = 64 and 64 doublings from i = 63 down to
                 // 0.
                 combWidthP = BigInt.BitLength((uint)(Pprec.Length)) - 1;
                 combStepP = (lm + combWidthP - 1) / combWidthP;
                 addStepP = combStepP - 1;
             }
             if (Q != null && (Qprec != null))
             {
                 combWidthQ = BigInt.BitLength((uint)(Qprec.Length)) - 1;
                 combStepQ = (lm + combWidthQ - 1) / combWidthQ;
                 addStepQ = combStepQ - 1;
             }
             // Both scalars share one doubling chain, so it runs for the longer of the two.
             lambda = (addStepP > addStepQ) ? addStepP : addStepQ;
          
             Utils.Copy(gf.zero, R.x);
             Utils.Copy(gf.zero, R.y);
             Utils.Copy(gf.one, R.z);

             // Doubling R before each addition makes an entry added at step i end up scaled by
             // 2^i.
             for (int i = lambda; i >= 0 ; i--)
             {
                   DoublePoint(R, R);//main double cycle
                   if (P != null) 
				   AdditionStep(R, m, Pprec, combStepP, combWidthP,nafP ,winCompP, i);
				   if (Q != null) 
				   AdditionStep(R, n, Qprec, combStepQ, combWidthQ,nafQ ,winCompQ, i);
             }
             ToAffine(R);
             gf.FromInternalDomain(R.x, R.x);
             gf.FromInternalDomain(R.y, R.y);
             gf.FromInternalDomain(R.z, R.z);
        }
        /// <summary>
        /// Adds the contribution of one scalar at loop index i to the accumulator P, from either
        /// the comb table or the window table.
        /// </summary>
        private void AdditionStep(ECPoint P, uint[] n, ECPoint[] combComp, int d, int combWidth,
                                   int[] naf, ECPoint[] winComp, int i)
        {
            int index;
            if (combComp != null)
            {//additable on the step for comb precomputation
						// When the other scalar makes the loop longer than d steps, the comb adds
						// nothing until i falls below d.
						if (i < d) 
						{
							index = 0;
							int bitIndex = n.Length- 1;
							int d2 = i + (combWidth - 1) * d;
							// Comb bit positions past the scalar's word count are dropped from the
							// top before any bits are gathered.
							while ((d2>>5)> bitIndex)
							{
								d2 -= d;
							}
							while (d2 >= 0)
							{
								index <<= 1;
								// C# masks a uint shift count to its low 5 bits, so >> d2 selects
								// bit d2 mod 32 within word d2 >> 5; for w=4, d=64, i=3 the index
								// is built from bits 195, 131, 67 and 3.
								index |= (int)((n[bitIndex - (d2 >>5)]  >>d2)  & 1);
								d2 -= d;
							}
							AddPoint(P, combComp[index], 1, P);//P+comb[index]; P in internal Montgomery domain 
						}
            }
				else// window precomputation
				{
   
							// Odd digit k selects entry (|k|-1)/2, so 15 selects 15P at index 7,
							// and a negative digit subtracts it through sign -1.
							index = naf[i];
							if (index > 0) 
								AddPoint(P, winComp[(index - 1) >> 1], 1, P);
							else if (index < 0) 
								AddPoint(P, winComp[(-index - 1) >> 1], -1, P);
					}
			
        }
        /// <summary>
        /// Fills comp with P, 3P, ..., 15P in the internal domain and in affine form, each entry
        /// being the previous one plus 2P.
        /// </summary>
        private ECPoint[] GetWinPrecomp(ECPoint P,ECPoint[] comp)
        {
            int precompLen = 1 << WINDOW_WIDTH-2;
              
            gf.ToInternalDomain(P.x, tmpPoint.x);
            gf.ToInternalDomain(P.y, tmpPoint.y);
            Utils.Copy(gf.one, tmpPoint.z);

            Utils.Copy(tmpPoint.x, comp[0].x);
            Utils.Copy(tmpPoint.y, comp[0].y);
            Utils.Copy(tmpPoint.z, comp[0].z);
            DoublePoint(tmpPoint, tmpPoint);//2*P

            // 2P must be affine because AddPoint ignores Q.z.
            ToAffine(tmpPoint);
            for (int i = 1; i < precompLen; i++)
            {
                AddPoint(comp[i-1], tmpPoint, 1, comp[i]);
            }
            // Entry 0 already has z equal to one, so only entries 1 to 7 are batch-inverted.
            ToAffine(comp, 1, precompLen - 1, tmpWinPrec);
            return comp;

        }

        /// <summary>
        /// Builds a 2^w entry comb table, where entry j is the sum of 2^(i*d) P over the set bits i
        /// of j, in the internal domain and affine form; entry 0 is the point at infinity.
        /// </summary>
        private ECPoint[] GetCombPrecomp(ECPoint P, int w)
        {
            ECPoint[] temp = new ECPoint[w-1];
            ECPoint[] combComp = new ECPoint[1 << w];
		    
            // d is the bit length of gf.GetOrder() divided by w and rounded up, for example 256
            // bits with w = 4 gives d = 64.
            int d = (BigInt.BitLength(gf.GetOrder()) + w-1) / w; //length for fo the main cycle
            
            combComp[0] = new ECPoint(gf.zero,gf.zero,gf.one);
            combComp[1] = new ECPoint(gf.zero,gf.zero,gf.one);
            
            
            gf.ToInternalDomain(P.x, combComp[1].x);
            gf.ToInternalDomain(P.y, combComp[1].y);

            ECPoint tempStep= new ECPoint(gf.zero,gf.zero,gf.one);
            Utils.Copy(combComp[1].x, tempStep.x);
            Utils.Copy(combComp[1].y, tempStep.y);
            
            // temp[i] becomes 2^((i+1)*d) P after d further doublings per step.
            for (int i = 0; i < w-1; i++)
            {
                for (int j = 0; j < d; j++)
                {

                    DoublePoint(tempStep, tempStep);
                }
                temp[i] = new ECPoint(tempStep.x,tempStep.y,tempStep.z );
            }
            uint[][] temparray= new uint[temp.Length][];
            for (int i = temp.Length-1; i >=0; i--)
            {
                temparray[i] = new uint[n];
            }
            ToAffine(temp, 0, temp.Length, temparray);
            // Entries with top bit i are built as entry j plus 2^(i*d) P; for example, entry 5 is
            // P + 2^(2d) P.
            for (int i = 1; i < w; i++)
            {
                int offset = 1 << i;
                ECPoint pre = temp[i - 1];
                for (int j = 0; j < offset; j++)
                {
                    combComp[offset | j] = new ECPoint(gf.zero, gf.zero, gf.one);
                    AddPoint(combComp[j], pre, 1, combComp[offset | j]);
                }
            }
            temparray = new uint[combComp.Length - 2][];
            for (int i = combComp.Length - 3; i >= 0; i--)
            {
                temparray[i] = new uint[n];
            }
           
            // Entries 0 and 1 are already affine, so only entries from index 2 onward are
            // converted.
            ToAffine(combComp, 2, combComp.Length - 2, temparray);


		    return combComp;
    }
   
   
    /// <summary>
    /// Serialises the point's comb table as x then y for each entry from index 1 onward, each
    /// coordinate padded to the byte length of gf.GetOrder(); the values stay in the internal
    /// domain.
    /// </summary>
    private byte[] ExportPrecomp(ECPoint P)
    {
            int l = BigInt.BitLength(gf.GetOrder());
            int octetLenCoord = (l + 7) >> 3;
            ECPoint[] comp = P.GetPrecomp();
            int len = comp.Length;

            // Two coordinates for each of len - 1 entries give 2*len - 2 coordinates.
            byte[] temp = new byte[octetLenCoord * ((len << 1) - 2)];
            byte[] octet;
            int offset = 0;
            for (int i = 1; i < len; i++)//zero point is not exported
            {
                ECPoint point = comp[i];
                octet = Utils.ToByteArray(point.x, octetLenCoord);
                System.Array.Copy(octet, 0, temp, offset, octetLenCoord);
                offset = offset + octetLenCoord;
                octet = Utils.ToByteArray(point.y, octetLenCoord);
                System.Array.Copy(octet, 0, temp, offset, octetLenCoord);
                offset = offset + octetLenCoord;


            }

            return temp;
    }
    
    /// <summary>
    /// Rebuilds a comb table from ExportPrecomp output, with z set to the internal one and entry 0
    /// set to ZERO.
    /// </summary>
    private ECPoint[] ImportPrecomp(ECPoint P, byte[] input)
    {
            int l = BigInt.BitLength(gf.GetOrder());
            int octetLenCoord = (l + 7) >> 3;
            // The byte length yields 2*len - 2 coordinates; adding 2 gives 2*len, whose bit length
            // minus 2 is log2(len) for a power of two, so 30 + 2 = 32 gives powerWC = 4 and 16
            // entries.
            int powerWC = BigInt.BitLength((uint)(input.Length / octetLenCoord + 2)) - 2;
            int lenWC = 1 << powerWC;
            ECPoint[] ret = new ECPoint[lenWC];
            int offset = 0;
            byte[] xArr = new byte[octetLenCoord];
            byte[] yArr = new byte[octetLenCoord];
            ret[0] = ZERO;
            for (int k = 1; k < lenWC; k++)
            {

                System.Array.Copy(input, offset, xArr, 0, octetLenCoord);
                uint[] x = Utils.FromByteArray(xArr, n);

                offset = offset + octetLenCoord;
                System.Array.Copy(input, offset, yArr, 0, octetLenCoord);
                uint[] y = Utils.FromByteArray(yArr,n);

                offset = offset + octetLenCoord;
                ret[k] = new ECPoint(x,y,gf.one);
                
            }
            return ret;
            
    }
    /// <summary>
    /// Attaches a table previously exported by SetPrecomp(P, w); an empty array removes the table,
    /// so Multiply falls back to the window method.
    /// </summary>
    public void SetPrecomp(ECPoint P,byte[] input)
    {
        if (input.Length!=0) 
		P.SetPrecomp(ImportPrecomp(P,input));
        else P.SetPrecomp(null);
    }
    /// <summary>
    /// Builds and attaches a comb table of width w and returns its bytes for later import; w = 0
    /// removes the table and returns an empty array.
    /// </summary>
    public byte[] SetPrecomp(ECPoint P, int w)
        {
          
            if (w != 0)
            {
                ECPoint[] temp = GetCombPrecomp(P, w);
                P.SetPrecomp(temp);
                return ExportPrecomp(P);
            }
            else
            {
                P.SetPrecomp(null);
                return new byte[0];
            }
            
        }

	
    }
   
    

   
   
}
