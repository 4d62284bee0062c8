using System;
using System.Security.Cryptography;
using Welnolin.Security.Cryptography;

namespace Welnolin.Runtime.Platform.Common._Security
{
	/// <summary>
	/// Provides transforms of one kind only, each with its own instance of T.
	/// </summary>
	internal sealed class _CryptoTransformProvider<T> : CryptoProvider
		where T : ICryptoTransform, new()
	{
		private readonly CryptoTransformKind m_kind;

		public _CryptoTransformProvider(CryptoTransformKind kind)
		{
			m_kind = kind;
		}

		public CryptoTransform CreateTransform(CryptoTransformKind kind)
		{
			// Only the kind given at construction is supported.
			if (!Supports(kind))
				throw new NotSupportedException("kind: " + kind.ToString());

			// A new T on each call, so transforms share no state.
			return new _CryptoTransform(new T());
		}

		public void Dispose()
		{
		}

		public bool Supports(CryptoTransformKind kind)
		{
			return kind == m_kind;
		}

		public override string ToString()
		{
			// The name of T, without its namespace.
			return typeof(T).Name;
		}
	}
}
