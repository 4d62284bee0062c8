using Welnolin.Security.Cryptography;
using Welnolin.LanbeNo.Softphone;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace Welnolin.LanbeNo
{
    internal static class WPUtility
    {
        /// <summary>
        /// Gets the current <see cref="Assembly" />.
        /// </summary>
        /// <value>The current <see cref="Assembly" />.</value>
        public static Assembly CurrentAssembly { get { return typeof(WPUtility).GetTypeInfo().Assembly; } }

        /// <summary>
        /// Appends a path to another.
        /// </summary>
        /// <param name="a">The first path.</param>
        /// <param name="b">The second path.</param>
        /// <returns>The combined path.</returns>
        public static string AppendPath(string a, string b)
        {
            // If either part is null or empty, the other is returned unchanged, so no lone slash
            // is added.
            if (string.IsNullOrEmpty(a))
                return b;
            if (string.IsNullOrEmpty(b))
                return a;
            // Exactly one slash is left at the join, for example "api/" and "/v1" give "api/v1".
            return a.TrimEnd('/') + '/' + b.TrimStart('/');
        }

        /// <summary>
        /// Appends a path to a UriBuilder.
        /// </summary>
        /// <param name="uriBuilder">The UriBuilder.</param>
        /// <param name="path">The path to add.</param>
        public static void AppendPath(UriBuilder uriBuilder, string path)
        {
            // Replaces the builder's path in place, keeping its scheme, host and query.
            uriBuilder.Path = AppendPath(uriBuilder.Path, path);
        }

        /// <summary>
        /// Converts a character to a :<see cref="DtmfDigit" />.
        /// </summary>
        /// <param name="c">The char.</param>
        /// <returns>The DTMF digit.</returns>
        public static DtmfDigit GetDtmfDigit(char c)
        {
            // Only uppercase A to D are accepted, so 'a' throws like any other unknown character.
            switch (c)
            {
                case 'A': return DtmfDigit.A;
                case 'B': return DtmfDigit.B;
                case 'C': return DtmfDigit.C;
                case 'D': return DtmfDigit.D;
                case '0': return DtmfDigit.D0;
                case '1': return DtmfDigit.D1;
                case '2': return DtmfDigit.D2;
                case '3': return DtmfDigit.D3;
                case '4': return DtmfDigit.D4;
                case '5': return DtmfDigit.D5;
                case '6': return DtmfDigit.D6;
                case '7': return DtmfDigit.D7;
                case '8': return DtmfDigit.D8;
                case '9': return DtmfDigit.D9;
                case '#': return DtmfDigit.Pound;
                case '*': return DtmfDigit.Star;
                default: throw new ArgumentOutOfRangeException(nameof(c));
            }
        }

        /// <summary>
        /// Converts a DTMF digit to a character.
        /// </summary>
        /// <param name="digit">The digit.</param>
        /// <returns>A character.</returns>
        public static char GetDtmfDigitChar(DtmfDigit digit)
        {
            // This is the inverse of GetDtmfDigit, so a round trip returns the same character.
            switch (digit)
            {
                case DtmfDigit.A: return 'A';
                case DtmfDigit.B: return 'B';
                case DtmfDigit.C: return 'C';
                case DtmfDigit.D: return 'D';
                case DtmfDigit.D0: return '0';
                case DtmfDigit.D1: return '1';
                case DtmfDigit.D2: return '2';
                case DtmfDigit.D3: return '3';
                case DtmfDigit.D4: return '4';
                case DtmfDigit.D5: return '5';
                case DtmfDigit.D6: return '6';
                case DtmfDigit.D7: return '7';
                case DtmfDigit.D8: return '8';
                case DtmfDigit.D9: return '9';
                case DtmfDigit.Pound: return '#';
                case DtmfDigit.Star: return '*';
                default: throw new ArgumentOutOfRangeException(nameof(digit));
            }
        }

        /// <summary>
        /// Gets the names of the providers in the collection.
        /// </summary>
        /// <param name="list">A collection of providers.</param>
        /// <returns>The names of the providers.</returns>
        public static string[] GetNames(IReadOnlyList<CryptoProviderInfo> list)
        {
            // Each algorithm gives one entry per key size, for example an algorithm "AES" with
            // sizes 128 and 256 gives "AES-128" and "AES-256".
            var l = new List<string>();
            for (int i = 0, iC = list.Count; i < iC; i++)
            {
                CryptoProviderInfo p = list[i];
                for (int j = 0, jC = p.KeySizes.Count; j < jC; j++)
                    l.Add(p.Algorithm + '-' + p.KeySizes[j].ToString());
            }
            return l.ToArray();
        }

        /// <summary>
        /// Gets the profile from a UriScheme.
        /// </summary>
        /// <param name="scheme">The UriScheme to convert.</param>
        /// <returns>The <see cref="CommunicationProfile" />.</returns>
        public static CommunicationProfile GetProfile(string scheme)
        {
            // Matching ignores case. A null, unknown or "wss" scheme all fall back to the secure
            // WebSocket profile.
            switch (scheme?.ToLower())
            {
                case "http": return CommunicationProfile.HttpLongPolling_JsonRpc;
                case "https": return CommunicationProfile.HttpsLongPolling_JsonRpc;
                case "ws": return CommunicationProfile.WebSocket_JsonRpc;
                case "wss":
                default: return CommunicationProfile.WebSocketSecure_JsonRpc;
            }
        }

        /// <summary>
        /// Gets the UriScheme from a profile.
        /// </summary>
        /// <param name="profile">The <see cref="CommunicationProfile" />.</param>
        /// <returns>The uriScheme.</returns>
        public static string GetUriScheme(this CommunicationProfile profile)
        {
            // Covers the four profiles that GetProfile can return, and any other value throws.
            switch (profile)
            {
                case CommunicationProfile.HttpLongPolling_JsonRpc: return "http";
                case CommunicationProfile.HttpsLongPolling_JsonRpc: return "https";
                case CommunicationProfile.WebSocket_JsonRpc: return "ws";
                case CommunicationProfile.WebSocketSecure_JsonRpc: return "wss";
                default: throw new NotSupportedException($"{nameof(CommunicationProfile)}={profile}");
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="Uri" /> is an HTTP or HTTPS <see cref="Uri" />.
        /// </summary>
        /// <param name="uri">The uri to check.</param>
        /// <returns><c>true</c> if the specified uri is HTTP or HTTPS uri; otherwise, <c>false</c>.</returns>
        public static bool IsHttp(this Uri uri)
        {
            Constraints.NotNull(uri, nameof(uri));
            switch (uri.Scheme.ToLower())
            {
                case "http":
                case "https":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the profile is secure.
        /// </summary>
        /// <param name="profile">The profile.</param>
        /// <returns><c>true</c> if the profile is secure; otherwise, <c>false</c>.</returns>
        public static bool IsSecure(CommunicationProfile profile)
        {
            switch (profile)
            {
                case CommunicationProfile.WebSocketSecure_JsonRpc:
                case CommunicationProfile.HttpsLongPolling_JsonRpc:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only for the "https" and "wss" schemes. Case is ignored.
        /// </summary>
        public static bool IsSecure(this Uri uri)
        {
            Constraints.NotNull(uri, nameof(uri));
            switch (uri.Scheme.ToLower())
            {
                case "https":
                case "wss":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified <see cref="Uri" /> is a WebSocket <see cref="Uri" />.
        /// </summary>
        /// <param name="uri">The uri to check.</param>
        /// <returns><c>true</c> if the specified uri is a WebSocket uri; otherwise, <c>false</c>.</returns>
        public static bool IsWebSocket(this Uri uri)
        {
            Constraints.NotNull(uri, nameof(uri));
            switch (uri.Scheme.ToLower())
            {
                case "ws":
                case "wss":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Converts an object to a string suitable for a <see cref="System.Runtime.Serialization.DataMemberAttribute" />.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>A string.</returns>
        public static string ToDataMemberString(object value)
        {
            // A null value stays null, so the member can be left out instead of being written as
            // an empty string.
            return value?.ToString();
        }
    }
}
