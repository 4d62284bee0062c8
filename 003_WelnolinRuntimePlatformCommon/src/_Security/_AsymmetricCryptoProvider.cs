using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Welnolin.Security.Cryptography;
using Welnolin.Text;

namespace Welnolin.Runtime.Platform.Common._Security
{
	/// <summary>
	/// RSA over a CSP key blob given as hex in the 'key' option. Decrypting needs a private key.
	/// </summary>
	internal sealed class _AsymmetricCryptoProvider<T> : CryptoProvider, IDisposable
		where T : RSA, ICspAsymmetricAlgorithm, new()
	{
		private readonly T m_Algorithm;
		private readonly string m_name;
		private readonly bool m_publicOnly;

		private _AsymmetricCryptoProvider(string name, byte[] keyBlob)
		{
			m_Algorithm = new T();

			try
			{
				m_Algorithm.ImportCspBlob(keyBlob);
			}
			catch
			{
				m_Algorithm.Dispose();
				throw;
			}

			// The first byte of a CSP blob is its type; 0x07 (PRIVATEKEYBLOB) carries the private key.
			m_publicOnly = keyBlob[0] != 0x07;
			m_name = name + "-" + m_Algorithm.KeySize.ToString();
		}

		public static CryptoProvider Create(string name, IReadOnlyDictionary<string, string> options)
		{
			string key;

			if (options == null || !options.TryGetValue("key", out key) || string.IsNullOrEmpty(key))
				throw new ArgumentException("missing 'key' in options", "options");

			return new _AsymmetricCryptoProvider<T>(name, TextUtility.FromHexString(key));
		}

		#region CryptoProvider

		public CryptoTransform CreateTransform(CryptoTransformKind kind)
		{
			if (!Supports(kind))
				throw new NotSupportedException("kind: " + kind.ToString());

			return new _Transform(m_Algorithm, kind == CryptoTransformKind.Encrypt);
		}

		public void Dispose()
		{
			m_Algorithm.Dispose();
		}

		public bool Supports(CryptoTransformKind kind)
		{
			switch (kind)
			{
				case CryptoTransformKind.Encrypt:
					return true;
				case CryptoTransformKind.Decrypt:
					return !m_publicOnly;
			}

			return false;
		}

		public override string ToString()
		{
			return m_name;
		}

		#endregion

		/// <summary>
		/// Each block is encrypted or decrypted on its own with PKCS#1 v1.5 padding; the transform
		/// shares the provider's key and is disposed with it.
		/// </summary>
		private sealed class _Transform : CryptoTransform
		{
			private readonly T m_Algorithm;
			private readonly bool m_encrypt;

			public _Transform(T algorithm, bool encrypt)
			{
				m_Algorithm = algorithm;
				m_encrypt = encrypt;
			}

			public int InputBlockSize
			{
				get { return 1; }
			}

			public int OutputBlockSize
			{
				get { return m_Algorithm.KeySize / 8; }
			}

			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
			{
				var input = new byte[inputCount];
				Buffer.BlockCopy(inputBuffer, inputOffset, input, 0, inputCount);

				byte[] output = m_encrypt
					? m_Algorithm.Encrypt(input, RSAEncryptionPadding.Pkcs1)
					: m_Algorithm.Decrypt(input, RSAEncryptionPadding.Pkcs1);

				Buffer.BlockCopy(output, 0, outputBuffer, outputOffset, output.Length);
				return output.Length;
			}

			public void Dispose()
			{
			}
		}
	}
}
