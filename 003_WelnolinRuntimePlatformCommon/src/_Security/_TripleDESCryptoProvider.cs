/*
 * Exposes a Triple DES algorithm keyed from raw bytes as a CryptoProvider that creates encrypt and
 * decrypt transforms, fixed to CBC with no padding.
 */
using System;
using System.Security.Cryptography;
using Welnolin.Security;
using Welnolin.Security.Cryptography;
using CipherMode = Welnolin.Security.Cryptography.CipherMode;

namespace Welnolin.Runtime.Platform.Common._Security
{
	internal sealed class _TripleDESCryptoProvider : CryptoProvider, IDisposable
	{
		private readonly TripleDESCryptoServiceProvider m_TripleDES;

		private _TripleDESCryptoProvider(byte[] key, CipherMode mode)
		{
			m_TripleDES = new TripleDESCryptoServiceProvider();

			try
			{
				// Triple DES takes 16- or 24-byte keys, that is 128 or 192 bits. Other lengths
				// throw here, and the instance is disposed before the exception is rethrown.
				m_TripleDES.KeySize = key.Length * 8;
				m_TripleDES.Key = key;
				m_TripleDES.Mode = System.Security.Cryptography.CipherMode.CBC;
				m_TripleDES.Padding = PaddingMode.None;
			}
			catch
			{
				m_TripleDES.Dispose();
				throw;
			}
		}

		#region CryptoProvider

		public CryptoTransform CreateTransform(CryptoTransformKind kind)
		{
			switch (kind)
			{
				case CryptoTransformKind.Decrypt:
					return new _CryptoTransform(m_TripleDES.CreateDecryptor());
				case CryptoTransformKind.Encrypt:
					return new _CryptoTransform(m_TripleDES.CreateEncryptor());
			}

			// Any kind other than Decrypt or Encrypt is rejected, matching what Supports reports.
			throw new NotSupportedException("kind: " + kind.ToString());
		}

		public void Dispose()
		{
			m_TripleDES.Dispose();
		}

		public bool Supports(CryptoTransformKind kind)
		{
			switch (kind)
			{
				case CryptoTransformKind.Decrypt:
				case CryptoTransformKind.Encrypt:
					return true;
			}

			return false;
		}

		#endregion
	}
}
