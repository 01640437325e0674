/*
 * Wraps a private value x that is checked against a parameter set's q and kept as a word array of
 * q's length for the signing code.
 */
namespace Garrevik.Security.Core
{
	/// <summary>
	/// Закрытый ключ к ГОСТ Р 34-10-94
	/// </summary>
	public sealed class GOST3410PrivateKey
	{
		private static readonly int XBYTE = 32;
		private uint[] x;
		private GOST3410Params param;

		/// <summary>
		/// Конструктор
		/// </summary>
		public GOST3410PrivateKey(
			GOST3410Params param,
			byte[] x)
		{
			uint[] q = param.GetInternalQ();
			int qLen = q.Length;
			// Zero, input wider than q's byte size, and values at or above q are all rejected, so
			// 0 < x < q holds. The internal constructor skips these checks and keeps the caller's
			// array.
			uint[] iX = Utils.FromByteArray(x, qLen);
			if (BigInt.BitLength(iX) == 0
				|| Utils.WordByteLength(x) > 4 * Utils.WordLength(q)
				|| BigInt.Compare(iX, q) >= 0)
			{
				throw new System.ArgumentException("condition 0 < x < q is not met");
			}
			this.param = param;
			this.x = iX;
		}

		internal GOST3410PrivateKey(GOST3410Params param, uint[] x)
		{
			this.param = param;
			this.x = x;
		}


		/// <summary>
		/// Возвращает значение закрытого ключа
		/// </summary>
		public byte[] GetX()
		{
			return Utils.ToByteArray(x, XBYTE);
		}

		/// <summary>
		/// Возвращает параметры
		/// </summary>
		public GOST3410Params GetParams()
		{
			return param;
		}

		internal uint[] GetInternalX()
		{
			return x;
		}
	}
}
