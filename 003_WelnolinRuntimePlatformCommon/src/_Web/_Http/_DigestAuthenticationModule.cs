/*
 * Answers HTTP Digest challenges for WebRequest and caches each resulting Authorization under a
 * normalized URI key and its credentials, so later requests can send it up front. Authenticate
 * builds and stores entries, PreAuthenticate finds one whose stored key is a prefix of the
 * request's key, and the static RemoveCredentials drops entries through the last constructed
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Resources;

namespace Welnolin.Runtime.Platform.Common._Web._Http
{
	using Welnolin.Log;
	using Welnolin.Security.Authentication;

	internal sealed class _DigestAuthenticationModule : IAuthenticationModule
	{
		private static _DigestAuthenticationModule ms_Instance;

		public string AuthenticationType => "Digest";
		public bool CanPreAuthenticate => true;

		private readonly Cache m_Cache = new Cache();

		public _DigestAuthenticationModule()
		{
			ms_Instance = this;
		}

		public Authorization Authenticate(string challenge, WebRequest request, ICredentials credentials)
		{
			if (string.IsNullOrEmpty(challenge)) return null;

			// The first space ends the scheme token, so for "Digest realm=..." only "realm=..." is
			// passed on; no space, or a leading one, yields null.
			int index = challenge.IndexOf(' ');
			if (index <= 0) return null;

			challenge = challenge.Substring(index + 1);

			var nc = credentials as NetworkCredential;
			if (nc == null)
			{
				nc = credentials.GetCredential(request.RequestUri, AuthenticationType);
				if (nc == null) return null;
			}

			var method = request.Method;
			var uri = request.RequestUri.AbsolutePath;
			var response = DigestAuthentication.CreateResponse(challenge, nc, method, uri);

			if (string.IsNullOrEmpty(response)) return null;

			var authorization = new Authorization(AuthenticationType + " " + response, finished: true);
			// Storing under the normalized key replaces any earlier entry for the same URI.
			lock (m_Cache) m_Cache[GetKey(request.RequestUri)] = new CacheEntry(request.RequestUri, credentials, authorization);

			return authorization;
		}

		public Authorization PreAuthenticate(WebRequest request, ICredentials credentials)
		{
			// The cached header is reused without a new challenge; null means nothing is cached
			// for this URI and these credentials.
			if (m_Cache.Lookup(request.RequestUri, credentials, out var entry)) return entry.Authorization;
			return null;
		}

		internal static bool RemoveCredentials(Uri uri)
		{
			return ms_Instance?.m_Cache.Remove(uri) ?? false;
		}

		private static string GetKey(Uri uri)
		{
			var scheme = uri.Scheme;
			if (scheme == "ws" || scheme == "wss")
			{
				var builder = new UriBuilder(uri) { Scheme = uri.Scheme == "ws" ? "http" : "https" };
				uri = builder.Uri;
			}

			var key = uri.ToString().ToLower(CultureInfo.InvariantCulture);
			return key;
		}

		private static bool KeyEquals(string cacheKey, string requestKey)
		{
			return cacheKey.StartsWith(requestKey);
		}

		private sealed class Cache : Dictionary<string, CacheEntry>
		{
			public bool Lookup(Uri requestUri, ICredentials credentials, out CacheEntry entry)
			{
				var key = GetKey(requestUri);

				lock (this) foreach (var kvp in this)
				{
					if (KeyEquals(key, kvp.Key) && Equals(kvp.Value.Credentials, credentials))
					{
						entry = kvp.Value;
						return true;
					}
				}

				entry = default(CacheEntry);
				return false;
			}

			public bool Remove(Uri requestUri)
			{
				List<string> removeKeys = null;
				var cacheKey = GetKey(requestUri);

				lock (this) foreach (var kvp in this)
				{
					var entryKey = kvp.Key;
					if (KeyEquals(cacheKey, entryKey) || KeyEquals(entryKey, cacheKey)) (removeKeys ?? (removeKeys = new List<string>())).Add(entryKey);
				}

				if (removeKeys == null) return false;

				// Keys are removed only after enumeration, since changing a Dictionary while
				// enumerating it throws.
				lock (this) for (int i = 0, n = removeKeys.Count; i < n; i++) Remove(removeKeys[i]);
				return true;
			}
		}

		private struct CacheEntry
		{
			public readonly Authorization Authorization;
			public readonly ICredentials Credentials;
			public readonly DateTime DateCreatedUtc;
			public readonly string RequestUri;

			public CacheEntry(Uri requestUri, ICredentials credentials, Authorization authorization)
			{
				RequestUri = GetKey(requestUri);
				Credentials = credentials;
				Authorization = authorization;
				DateCreatedUtc = DateTime.UtcNow; 
			}
		}
	}
}
