using System;
using System.Security.Cryptography;
using Welnolin.Security.Cryptography;

namespace Welnolin.Runtime.Platform.Common._Security
{
	/// <summary>
	/// Cryptographically strong numbers. GetInt32 draws from min up to but not including max, as
	/// Random.Next does; min is returned when max is not above it.
	/// </summary>
	internal sealed class _DefaultNumberGenerator : NumberGenerator
	{
		private readonly RandomNumberGenerator m_Generator = RandomNumberGenerator.Create();

		public int GetInt32(int min = Int32.MinValue, int max = Int32.MaxValue)
		{
			long range = (long)max - min;
			if (range <= 0)
				return min;

			return (int)(min + (long)(Sample() * range));
		}

		public void Read(byte[] buffer, int offset, int count)
		{
			var data = new byte[count];
			lock (m_Generator)
				m_Generator.GetBytes(data);

			Buffer.BlockCopy(data, 0, buffer, offset, count);
		}

		public double Sample()
		{
			var data = new byte[8];
			Read(data, 0, data.Length);

			// 53 random bits give a double in [0, 1).
			return (BitConverter.ToUInt64(data, 0) >> 11) / (double)(1UL << 53);
		}
	}
}
