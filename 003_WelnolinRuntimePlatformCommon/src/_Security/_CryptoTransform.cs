using System;
using System.Security.Cryptography;
using Welnolin.Security.Cryptography;

namespace Welnolin.Runtime.Platform.Common._Security
{
	/// <summary>
	/// Adapts a .NET transform. A hash algorithm gives the digest of each block on its own, so one
	/// transform can hash several strings in turn.
	/// </summary>
	internal sealed class _CryptoTransform : CryptoTransform
	{
		private readonly ICryptoTransform m_Transform;

		public _CryptoTransform(ICryptoTransform transform)
		{
			m_Transform = transform;
		}

		public int InputBlockSize
		{
			get { return m_Transform.InputBlockSize; }
		}

		public int OutputBlockSize
		{
			get { return m_Transform.OutputBlockSize; }
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			var hash = m_Transform as HashAlgorithm;
			if (hash != null)
			{
				byte[] digest = hash.ComputeHash(inputBuffer, inputOffset, inputCount);
				Buffer.BlockCopy(digest, 0, outputBuffer, outputOffset, digest.Length);
				return digest.Length;
			}

			return m_Transform.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
		}

		public void Dispose()
		{
			m_Transform.Dispose();
		}
	}
}
