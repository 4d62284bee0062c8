/*
 * Wraps a .NET symmetric algorithm of type T as a CryptoProvider that hands out encrypt and
 * decrypt transforms, configured from hex-encoded key and IV options. Create validates the options
 * and defaults the mode. The private constructor applies the settings and owns the algorithm
 * instance until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Welnolin.Security.Cryptography;
using Welnolin.Text;
using CipherMode = Welnolin.Security.Cryptography.CipherMode;

namespace Welnolin.Runtime.Platform.Common._Security
{
	internal sealed class _SymmetricCryptoProvider<T> : CryptoProvider, IDisposable
		where T : SymmetricAlgorithm, new()
	{
		private readonly T m_Algorithm;
		private readonly string m_name;

		private _SymmetricCryptoProvider(string name, byte[] key, byte[] iv, CipherMode mode, PaddingMode padding)
		{
			m_Algorithm = new T();

			try
			{
				// Key size follows the key bytes, so a 32-character hex key gives 16 bytes and 128
				// bits. A size that T rejects throws, and the catch disposes the instance before
				// rethrowing.
				m_Algorithm.KeySize = key.Length * 8;
				m_Algorithm.Key = key;
				m_Algorithm.IV = iv;
				// Casts by numeric value, so the two CipherMode enums must share values.
				m_Algorithm.Mode = (System.Security.Cryptography.CipherMode)mode;
				m_Algorithm.Padding = padding;
			}
			catch
			{
				m_Algorithm.Dispose();
				throw;
			}

			m_name = name + "-" + m_Algorithm.KeySize.ToString();
		}

		public static CryptoProvider Create(string name, IReadOnlyDictionary<string, string> options, CipherMode mode)
		{
			string key;
			string iv;

			if (!options.TryGetValue("key", out key) || string.IsNullOrEmpty(key))
				throw new ArgumentException("missing 'key' in options", "options");

			if (!options.TryGetValue("iv", out iv) || string.IsNullOrEmpty(iv))
				throw new ArgumentException("missing 'iv' in options", "options");

			if (mode == CipherMode.None) mode = CipherMode.CBC;

			// Without padding, data passed to the transforms must fill whole cipher blocks.
			PaddingMode padding = PaddingMode.None;
			byte[] k = TextUtility.FromHexString(key);
			byte[] v = TextUtility.FromHexString(iv);

			return new _SymmetricCryptoProvider<T>(name, k, v, mode, padding);
		}

		#region CryptoProvider

		public CryptoTransform CreateTransform(CryptoTransformKind kind)
		{
			switch (kind)
			{
				case CryptoTransformKind.Decrypt:
					// Each call makes a new transform from the algorithm's current key and IV.
					return new _CryptoTransform(m_Algorithm.CreateDecryptor());
				case CryptoTransformKind.Encrypt:
					return new _CryptoTransform(m_Algorithm.CreateEncryptor());
			}

			throw new NotSupportedException("kind: " + kind.ToString());
		}

		public void Dispose()
		{
			m_Algorithm.Dispose();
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

		public override string ToString()
		{
			return m_name;
		}

		#endregion
	}
}
