namespace Garrevik.Security.Core
{
	/// <summary>
	/// Открытый ключ к ГОСТ Р 34-10-94
	/// </summary>
	public sealed class GOST3410PublicKey
	{
		private readonly GOST3410Params param;
		private readonly uint[] y;
		// Опорные значения для ускоренного возведения y в степень        
		private uint[][] combCompY = null;

		/// <summary>
		/// Конструктор
		/// </summary>
		public GOST3410PublicKey(
			GOST3410Params param,
			byte[] y)
		{
			uint[] p = param.GetInternalP();
			// Rejects 0 and 1, input longer than p, and values at or above p.
			uint[] iY = Utils.FromByteArray(y, p.Length);
			// 1 < у < р
			if (BigInt.BitLength(iY) <= 1
				|| Utils.WordByteLength(y) > 4 * Utils.WordLength(p)
				|| BigInt.Compare(iY, p) >= 0)
			{
				throw new System.ArgumentException("condition 1 < y < p is not met");
			}
			this.param = param;
			this.y = iY;
		}

		/// <summary>
		/// Takes y as given, unchecked; Validate can be called later.
		/// </summary>
		internal GOST3410PublicKey(GOST3410Params param, uint[] y)
		{
			this.param = param;
			this.y = y;
		}

		/// Тестирование корректности открытого ключа.
		/// Вычисляется y^q mod p, затем результат сравнивается с единицей, так же как
		/// при проверке ЭЦП
		/// Если результат вычисленного выражения равен единице, 
		/// то возвращается «истина».
		/// В противном случае — «ложь»
		public bool Validate()
		{
			GFp gfp = new GFp(param.GetInternalP());
			uint[] z = new uint[32];
			gfp.ModPow(y, param.GetInternalQ(), z);
			// A bit length of 1 means the result equals exactly 1.
			if (BigInt.BitLength(z) == 1)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Представляет y в виде байтового массива
		/// </summary>
		public byte[] GetY()
		{
			// Padded to the byte length of p.
			return Utils.ToByteArray(y, 4 * Utils.WordLength(param.GetInternalP()));
		}

		/// <summary>
		/// Возвращает параметры
		/// </summary>
		public GOST3410Params GetParams()
		{
			return param;
		}

		/// <summary>
		/// Рассчитывает и возвращает опорные значения для ускоренного возведения y в степень
		/// </summary>
		/// <param name="optLevel">уровень оптимизации</param>
		public byte[] SetOptLevel(int optLevel)
		{
			// Same scheme as GOST3410Params.SetOptLevel, applied to y. Verify uses the table
			// through InitVerify.
			lock (this)
			{
				int width = Utils.GetWidthByOptLevel(optLevel);
				if (width == 0)
				{
					combCompY = null;
					return new byte[0];
				}
				else
				{
					GFp gfp = new GFp(param.GetInternalP(), true);
					uint[] iY = new uint[32];
					combCompY = new uint[1 << width][];
					for (int i = (1 << width) - 1; i >= 0; i--)
					{
						combCompY[i] = new uint[32];
					}
					gfp.ToInternalDomain(y, iY);
					gfp.SetCombPrecomp(iY, width, combCompY);
					return gfp.ExportPrecomp(combCompY);
				}
			}
		}

		/// <summary>
		/// Загружает опорные значения для ускоренного возведения y в степень
		/// </summary>
		/// <param name="optData">значения, ранее рассчитанные SetOptLevel(int)</param>
		public void SetOptLevel(byte[] optData)
		{
			lock (this)
			{
				if (optData.Length != 0)
				{
					combCompY = GFp.ImportPrecomp(param.GetInternalP(), optData);
				}
				else
				{
					combCompY = null;
				}
			}
		}

		internal uint[] GetInternalY()
		{
			return y;
		}

		internal uint[][] GetCombCompY()
		{
			lock (this)
			{
				return combCompY;
			}
		}
	}
}
