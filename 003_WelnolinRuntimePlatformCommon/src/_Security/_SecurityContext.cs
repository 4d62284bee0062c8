/*
 * Provides the runtime's security services: a URI-keyed credential store, lookup of cryptographic
 * providers by algorithm name, MD5 hashing and checksum checks, checks on the certificate of a
 * signed file, and the current account's domain and user name. Credentials added for a ws or wss
 * URI are also stored under the matching http or https URI, so lookups on either scheme find them.
 * Removal does the same and also clears the digest authentication module's entries. The class acts
 * as its own Account, so Account.Set overrides the names that the getters otherwise derive from
 * the environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Welnolin.Runtime.Platform.Common._Web._Http;
using Welnolin.Security;
using Welnolin.Security.Cryptography;
using Welnolin.Text;
using CipherMode = Welnolin.Security.Cryptography.CipherMode;

namespace Welnolin.Runtime.Platform.Common._Security
{
	internal class _SecurityContext : RuntimeObject, SecurityContext, ICredentials, Account
	{
		/// <summary>
		/// Lists the algorithms offered to callers. GetCryptoProvider also accepts "null", which
		/// has no entry here.
		/// </summary>
		private readonly CryptoProviderInfo[] ms_cryptoProviders = new CryptoProviderInfo[]
		{
			new CryptoProviderInfo("AES", CryptoProviderKind.Symmetric, 128, 256), 
			new CryptoProviderInfo("DES", CryptoProviderKind.Symmetric, 64),
			new CryptoProviderInfo("3DES", CryptoProviderKind.Symmetric, 128), 
			new CryptoProviderInfo("RC2", CryptoProviderKind.Symmetric, 128), 
			new CryptoProviderInfo("Rijndael", CryptoProviderKind.Symmetric, 128, 256), 
			new CryptoProviderInfo("RSA", CryptoProviderKind.Asymmetric, 2048), 
			new CryptoProviderInfo("MD5", CryptoProviderKind.Transform),
			new CryptoProviderInfo("SHA1", CryptoProviderKind.Transform),
		};
		/// <summary>
		/// Entries are stored only under the "Digest" auth type, so lookups for other types miss
		/// and fall through to the switch in GetCredential.
		/// </summary>
		private readonly CredentialCache m_CredentialCache = new CredentialCache();
		private readonly NumberGenerator m_NumberGenerator;
		private string m_domainName;
		private string m_userName;

		public Account Account
		{
			get { return this; }
		}

		public virtual bool FIPSEnabled
		{
			get { return false; }
		}

		public NumberGenerator NumberGenerator
		{
			get { return m_NumberGenerator; }
		}

		public _SecurityContext(RuntimeObjectArgs args)
			: base(args)
		{
			m_NumberGenerator = new _DefaultNumberGenerator();
		}

		public void AddCredentials(Uri uri, ICredentials credentials)
		{
			if (uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase))
			{
				AddCredentialsInternal(uri, credentials);
				AddCredentialsInternal(GetUriWithScheme(uri, "http"), credentials);
				return;
			}
			else if (uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
			{
				AddCredentialsInternal(uri, credentials);
				AddCredentialsInternal(GetUriWithScheme(uri, "https"), credentials);
				return;
			}
			else
			{
				AddCredentialsInternal(uri, credentials);
			}
		}

		/// <summary>
		/// Hashes the stream from its current position to the end. It writes the 16-byte digest
		/// into dest at offset and returns 16, so dest needs that much room from offset or
		/// BlockCopy throws.
		/// </summary>
		public int ComputeHashMd5(Stream stream, byte[] dest, int offset = 0)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] buffer = md5.ComputeHash(stream);
				Buffer.BlockCopy(buffer, 0, dest, offset, buffer.Length);
				return buffer.Length;
			}
		}

		/// <summary>
		/// The name is lowercased before the switch, so "AES" and "aes" match. The mode reaches
		/// only the symmetric providers. An unknown name is logged at Info level and yields null,
		/// which callers must check.
		/// </summary>
		public CryptoProvider GetCryptoProvider(string algorithm, IReadOnlyDictionary<string, string> options, CipherMode mode)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("GetCryptoProvider({0}, {1})", algorithm, options));

			switch (algorithm.ToLower())
			{
				case "aes":
					return _SymmetricCryptoProvider<AesCryptoServiceProvider>.Create("AES", options, mode);
				case "des":
					return _SymmetricCryptoProvider<DESCryptoServiceProvider>.Create("DES", options, mode);
				case "3des":
					return _SymmetricCryptoProvider<TripleDESCryptoServiceProvider>.Create("3DES", options, mode);
				case "rc2":
					return _SymmetricCryptoProvider<RC2CryptoServiceProvider>.Create("RC2", options, mode);
				case "rijndael":
					return _SymmetricCryptoProvider<RijndaelManaged>.Create("Rijndael", options, mode);
				case "rsa":
					return _AsymmetricCryptoProvider<RSACryptoServiceProvider>.Create("RSA", options);
				case "null":
					return NullCrypto.Provider;
				case "md5":
					return new _CryptoTransformProvider<MD5CryptoServiceProvider>(CryptoTransformKind.Create);
				case "sha1":
					return new _CryptoTransformProvider<SHA1CryptoServiceProvider>(CryptoTransformKind.Create);

				default:
					p_Log.Info("unsupported cryptographic algorithm: " + algorithm);
					return null;
			}
		}

		/// <summary>
		/// With a kind, a new filtered list is built on each call. For example, Symmetric yields
		/// AES, DES, 3DES, RC2 and Rijndael. With null, the shared array itself is returned.
		/// </summary>
		public IReadOnlyList<CryptoProviderInfo> GetSupportedCryptoProviders(CryptoProviderKind? kind)
		{
			p_Log.Verbose("GetSupportedCryptoProviders()");

			if (kind != null)
			{
				List<CryptoProviderInfo> result = new List<CryptoProviderInfo>();

				CryptoProviderKind k = kind.Value;

				for (int i = 0, n = ms_cryptoProviders.Length; i < n; i++)
				{
					CryptoProviderInfo p = ms_cryptoProviders[i];

					if (p.Kind == k)
						result.Add(p);
				}

				return result;
			}
			else
			{
				return ms_cryptoProviders;
			}
		}

		/// <summary>
		/// The cache is checked first. On a miss, Negotiate or NTLM in any case falls back to the
		/// process's default network credentials. Any other type, or a null authType skipped by the
		/// ?. operator, returns null.
		/// </summary>
		public NetworkCredential GetCredential(Uri uri, string authType)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("GetCredential({0}, {1})", uri, authType));

			NetworkCredential credential = m_CredentialCache.GetCredential(uri, authType);

			if (credential != null)
				return credential;

			switch (authType?.ToLower())
			{
				case "negotiate":
				case "ntlm":
					return CredentialCache.DefaultNetworkCredentials;
			}

			return credential;
		}

		public void RemoveCredentials(Uri uri)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("RemoveCredentials({0})", uri));

			if (uri.Scheme.Equals("ws", StringComparison.OrdinalIgnoreCase))
			{
				RemoveCredentialsInternal(uri);
				RemoveCredentialsInternal(GetUriWithScheme(uri, "http"));
			}
			else if (uri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
			{
				RemoveCredentialsInternal(uri);
				RemoveCredentialsInternal(GetUriWithScheme(uri, "https"));
			}
			else
			{
				RemoveCredentialsInternal(uri);
			}
		}

		/// <summary>
		/// The stream is rewound only if it can seek, so a non-seekable stream is hashed from
		/// wherever it stands. The hex comparison ignores case, so an upper- or lower-case checksum
		/// both match.
		/// </summary>
		public bool VerifyChecksum(Stream stream, string checksum)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("VerifyChecksum({0}, {1})", stream, checksum));

			long position = -1;

			if (stream.CanSeek)
			{
				position = stream.Position;
				stream.Seek(0, SeekOrigin.Begin);
			}

			string actual;

			using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
			{
				byte[] data = md5.ComputeHash(stream);

				actual = TextUtility.ToHexString(data, 0, data.Length, true);
			}

			// The position stays -1 when the stream cannot seek, and only a stream that was
			// rewound is moved back to where it was.
			if (position >= 0)
				stream.Seek(position, SeekOrigin.Begin);

			return actual.Equals(checksum, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Stops at the first failed check, in this order: file exists, signer certificate
		/// readable, effective date, expiration date, chain build, subject name. message then holds
		/// the reason, or the signer subject on success. Only the first two steps are wrapped in
		/// try/catch.
		/// </summary>
		public bool VerifyFileSignature(string filePath, out string message, bool welnolinOnly = true)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("VerifyFileSignature({0}, &message, {1})", filePath, welnolinOnly));

			X509Certificate signer;

			try
			{
				if (!File.Exists(filePath))
				{
					message = "file not found";
					return false;
				}

				signer = X509Certificate.CreateFromSignedFile(filePath);
			}
			catch (Exception ex)
			{
				message = ex.Message;
				return false;
			}

			// today is local midnight, so a parsed date with a time part changes the outcome. A
			// certificate that expires at 18:00 today still passes, but one that becomes effective
			// at 10:00 today fails because midnight is earlier than 10:00.
			DateTime today = DateTime.Now.Date;
			string str;
			DateTime d;

			if (string.IsNullOrEmpty(str = signer.GetEffectiveDateString()) || !DateTime.TryParse(str, out d) || today < d)
			{
				message = "missing, invalid or future effective date: " + str;
				return false;
			}

			if (string.IsNullOrEmpty(str = signer.GetExpirationDateString()) || !DateTime.TryParse(str, out d) || today > d)
			{
				message = "missing, invalid or past expiration date: " + str;
				return false;
			}

			// The signer's certificate must chain to a trusted root, so a self-made certificate
			// with the expected name in its subject is refused.
			using (X509Chain chain = new X509Chain())
			{
				if (!chain.Build(new X509Certificate2(signer)))
				{
					message = "untrusted signer certificate: " + signer.Subject;
					return false;
				}
			}

			// When welnolinOnly is false, this subject test is skipped, and any signer that passed
			// the earlier checks is accepted.
			if (welnolinOnly && !signer.Subject.Contains("Welnolin AB"))
			{
				message = "not a Welnolin signature";
				return false;
			}

			message = signer.Subject;
			return true;
		}

		/// <summary>
		/// Credentials that are not a NetworkCredential are dropped without a log entry. Remove
		/// comes before Add because CredentialCache.Add throws on a duplicate URI and auth type
		/// pair, so adding again replaces the old entry.
		/// </summary>
		private void AddCredentialsInternal(Uri uri, ICredentials credentials)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("AddCredentialsInternal: uri={0} credentials={1}", uri, credentials));

			NetworkCredential nc = credentials as NetworkCredential;

			if (nc == null)
				return;

			try
			{
				m_CredentialCache.Remove(uri, "Digest");
				m_CredentialCache.Add(uri, "Digest", nc);
			}
			catch (Exception ex)
			{
				// can fail if host name is same but different domain
				p_Log.Warn(string.Format("unable to register URI '{0}' in credentials cache: {1}", uri, ex.Message));
			}
		}

		/// <summary>
		/// UriBuilder keeps the host, an explicit port, the path and the query, and only the scheme
		/// changes.
		/// </summary>
		private Uri GetUriWithScheme(Uri uri, string scheme)
		{
			UriBuilder b = new UriBuilder(uri);
			b.Scheme = scheme;
			return b.Uri;
		}

		/// <summary>
		/// Both stores have to be cleared, otherwise the digest module could still answer with the
		/// removed credential.
		/// </summary>
		private void RemoveCredentialsInternal(Uri uri)
		{
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("RemoveCredentialsInternal: uri={0}", uri));

			m_CredentialCache.Remove(uri, "Digest");
			_DigestAuthenticationModule.RemoveCredentials(uri);
		}

		#region Account

		[TODO]
		string Account.DomainName
		{
			// Takes the first value found among the value from Set, the USERDNSDOMAIN environment
			// variable, and the DNS suffix of the first Ethernet or Wi-Fi interface that is up. If
			// none has a value, it returns null.
			get
			{
				if (!string.IsNullOrEmpty(m_domainName))
					return m_domainName;

				string name = Environment.GetEnvironmentVariable("USERDNSDOMAIN");

				if (!string.IsNullOrEmpty(name))
					return name;

				NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

				for (int i = 0, n = interfaces.Length; i < n; i++)
				{
					NetworkInterface ni = interfaces[i];

					if (ni.OperationalStatus == OperationalStatus.Up
								&& (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
									|| ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
								))
					{
						name = ni.GetIPProperties().DnsSuffix;

						if (!string.IsNullOrEmpty(name))
						{
							if (p_Log.IsVerboseEnabled)
								p_Log.Verbose("DNS suffix '" + name + "' located from interface '" + ni.Id + "' (" + ni.Name + ")");

							return name;
						}
					}
				}

				return null;
			}
		}

		string Account.UserName
		{
			// Returns the value from Set if there is one, otherwise Environment.UserName. An empty
			// result becomes null.
			get
			{
				if (!string.IsNullOrEmpty(m_userName))
					return m_userName;

				string cur = Environment.UserName;

				if (!string.IsNullOrEmpty(cur))
					return cur;

				return null;
			}
		}

		/// <summary>
		/// Passing null or empty restores the derived values, because both getters treat an empty
		/// field as unset.
		/// </summary>
		void Account.Set(string domainName, string userName)
		{
			m_domainName = domainName;
			m_userName = userName;
		}

		#endregion
	}
}
