/*
 * Holds a key identifier, its crypto provider, an expiry time and an optional intent, and owns the
 * provider, so disposing the key disposes the provider too. Expiry is checked against the current
 * UTC clock on every read of HasExpired.
 */
using System;

using Welnolin.Security.Cryptography;

namespace Welnolin.LanbeNo.Security
{
	public sealed class SecurityKey : IDisposable
	{
		private readonly DateTime m_expiresUtc;
		private readonly SecurityIntent? m_intent;
		private readonly Int64 m_keyId;
		private readonly String m_opaque;
		private readonly CryptoProvider m_Provider;
		private readonly Boolean m_requiresToken;

		public DateTime ExpiresUtc
		{
			get { return m_expiresUtc; }
		}

		public Boolean HasExpired
		{
			get { return DateTime.UtcNow >= m_expiresUtc; }
		}

		internal SecurityIntent? Intent
		{
			get { return m_intent; }
		}

		public Int64 KeyId
		{
			get { return m_keyId; }
		}

		internal String Opaque
		{
			get { return m_opaque; }
		}

		internal CryptoProvider Provider
		{
			get { return m_Provider; }
		}

		public Boolean RequiresToken
		{
			get { return m_requiresToken; }
		}

		internal SecurityKey(
		Int64 keyId,
		CryptoProvider provider,
		DateTime expiresUtc,
		String opaque,
		Boolean requiresToken,
		SecurityIntent? intent
		)
		{
			// provider must not be null, because Dispose calls into it without a check.
			Constraints.NotNull(provider, "provider");

			m_keyId = keyId;
			m_Provider = provider;

			// An Unspecified kind is relabelled as UTC without shifting the value. A Local value
			// keeps its kind, and DateTime comparison with UtcNow uses raw ticks.
			if (expiresUtc.Kind == DateTimeKind.Unspecified)
			{
				expiresUtc = DateTime.SpecifyKind(expiresUtc, DateTimeKind.Utc);
			}

			m_expiresUtc = expiresUtc;
			m_opaque = opaque;
			m_requiresToken = requiresToken;
			m_intent = intent;
		}

		public void Dispose()
		{
			m_Provider.Dispose();
		}
	}
}
