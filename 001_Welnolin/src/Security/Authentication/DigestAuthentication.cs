using System.Collections.Generic;
using System.Net;

using Welnolin.Security.Cryptography;
using Welnolin.Web;

using WebUtility = Welnolin.Web.WebUtility;

namespace Welnolin.Security.Authentication
{
    public sealed class DigestAuthentication
    {
        /// <summary>
        /// Builds a digest response from a challenge's parameter text. Returns null when the text
        /// has no parameters, or lacks realm or nonce.
        /// </summary>
        public static string CreateResponse(string text, NetworkCredential credentials,
            string method, string uri)
        {
            text.NotNullOrEmpty(nameof(text));
            credentials.NotNull(nameof(credentials));

            var dictionary = WebUtility.ParseParameterList(text, ',');

            if (dictionary.Count == 0)
                return null;

            // The algorithm is always MD5. Any algorithm named in the challenge is not read.
            var optAlgorithm = "md5";

            //
            // Section 3.2.1 Challenge of RFC 2617
            // The realm directive (case-insensitive) is required for all authentication schemes that issue a challenge.

            if (!dictionary.TryGetValue("realm", out string optRealm) ||
                !dictionary.TryGetValue("nonce", out string optNonce))
            {
                return null;
            }

            string optOpaque;

            var kv = new Dictionary<string, string>();
            kv.Add("username", credentials.UserName);
            kv.Add("realm", optRealm);
            kv.Add("uri", uri);
            // qop is sent as auth, with a fresh cnonce and an nc of 00000001, and the response hash
            // includes them.
            var optCnonce = System.Guid.NewGuid().ToString("N");
            var optNc = "00000001";
            kv.Add("qop", "auth");
            kv.Add("nc", optNc);
            kv.Add("cnonce", optCnonce);

            using (var cp = Platform.Current.Security.GetCryptoProvider(optAlgorithm, null, CipherMode.None))
            {
                using (var transform = cp.CreateTransform(CryptoTransformKind.HashFunction))
                {
                    // The response is HA1 = H(user:realm:password), HA2 = H(method:uri), then
                    // H(HA1:nonce:nc:cnonce:qop:HA2). Each hex digest feeds into the next string.
                    var ha1 = transform.TransformHexString(credentials.UserName + ":" + optRealm + ":" + credentials.Password);
                    var ha2 = transform.TransformHexString(method + ":" + uri);
                    var response = transform.TransformHexString(ha1 + ":" + optNonce + ":" + optNc + ":" + optCnonce + ":auth:" + ha2);
                    kv.Add("response", response);
                }
            }

            kv.Add("nonce", optNonce);

            // opaque is sent back only when the challenge carried it.
            if (dictionary.TryGetValue("opaque", out optOpaque))
                kv.Add("opaque", optOpaque);

            return WebUtility.FormatParameterList(kv, ',');
        }
    }
}
