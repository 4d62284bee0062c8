/*
 * Checks the platform's crypto providers and the digest log-on code. Providers come from
 * Security.GetCryptoProvider by algorithm name, and some take a key and options as a dictionary of
 * strings. Run pushes a whole input through one transform in a single block. The digest tests
 * parse comma-separated parameter lists with WebUtility.ParseParameterList and recompute the
 * expected hash with the framework's own MD5.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using LanbeNo.Tests.Platform;
using Welnolin.Security.Authentication;
using Welnolin.Security.Cryptography;
using Welnolin.Text;
using Xunit;

namespace LanbeNo.Tests.PlatformCommon
{
    public class CryptoProviderTests
    {
        /// <summary>
        /// One TransformBlock call does all the work, into a 1024-byte buffer. Inputs must
        /// therefore produce at most 1024 bytes. Only the count bytes written are returned.
        /// </summary>
        private static byte[] Run(CryptoProvider provider, CryptoTransformKind kind, byte[] input)
        {
            using (var transform = provider.CreateTransform(kind))
            {
                var output = new byte[1024];
                int count = transform.TransformBlock(input, 0, input.Length, output, 0);
                var result = new byte[count];
                System.Array.Copy(output, result, count);
                return result;
            }
        }

        [Fact]
        public void Md5TransformGivesTheDigestOfEachString()
        {
            using (var provider = ProgramPlatform.Start().Security.GetCryptoProvider("MD5"))
            using (var transform = provider.CreateTransform(CryptoTransformKind.HashFunction))
            {
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", transform.TransformHexString("abc"));
                // Hashing the same string a second time must give the same digest, so no state
                // from the first call may carry over.
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", transform.TransformHexString("abc"));
            }
        }

        // Digest log-on to a challenge with qop=auth (RFC 2617): the answer carries nc and cnonce
        // and its hash covers them, as the server computes it.
        [Fact]
        public void DigestAnswerToQopAuthHashesNcAndCnonce()
        {
            ProgramPlatform.Start();
            // CreateResponse answers the challenge for anna/secret on GET /. The answer is split
            // on commas into named parameters, so nc and cnonce can be read back.
            var answer = global::Welnolin.Web.WebUtility.ParseParameterList(DigestAuthentication.CreateResponse(
                "realm=\"api\",nonce=\"n1\",qop=\"auth\"", new System.Net.NetworkCredential("anna", "secret"), "GET", "/"), ',');

            // H gives the lowercase hex MD5 of the UTF-8 bytes, the form digest hashes take.
            string H(string s)
            {
                using (var md5 = MD5.Create())
                    return System.BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
            }
            // The expected response is
            // H(H(user:realm:password):nonce:nc:cnonce:qop:H(method:uri)), built from the nc and
            // cnonce the answer itself carries.
            Assert.Equal(H(H("anna:api:secret") + ":n1:" + answer["nc"] + ":" + answer["cnonce"] + ":auth:" + H("GET:/")), answer["response"]);
        }

        // A challenge that names a parameter twice, in other letter case, keeps the first.
        [Fact]
        public void ChallengeParameterNamedTwiceInOtherCaseKeepsTheFirst()
        {
            var challenge = global::Welnolin.Web.WebUtility.ParseParameterList("realm=\"api\",nonce=\"n1\",Realm=\"other\"", ',');
            // Looking up "realm" finds the first, lowercase entry, "api", and not the later
            // "Realm" value.
            Assert.Equal("api", challenge["realm"]);
        }

        [Fact]
        public void AesDecryptsWhatItEncrypted()
        {
            var options = new Dictionary<string, string> { { "key", new string('1', 32) }, { "iv", new string('2', 32) } };
            // A 32-byte input with one non-zero byte, so an identity transform would fail the
            // NotEqual check.
            var plain = new byte[32];
            plain[3] = 7;

            using (var provider = ProgramPlatform.Start().Security.GetCryptoProvider("aes", options))
            {
                var cipher = Run(provider, CryptoTransformKind.Encrypt, plain);
                Assert.NotEqual(plain, cipher);
                Assert.Equal(plain, Run(provider, CryptoTransformKind.Decrypt, cipher));
            }
        }

        [Fact]
        public void RsaEncryptsWithCspBlobKeyAndDecryptsOnlyWithPrivateKey()
        {
            byte[] privateBlob, publicBlob;
            // A fresh 1024-bit key pair is exported as private and public CSP blobs. They are
            // passed to the provider as hex strings under "key".
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                privateBlob = rsa.ExportCspBlob(true);
                publicBlob = rsa.ExportCspBlob(false);
            }
            var security = ProgramPlatform.Start().Security;
            var plain = new byte[] { 1, 2, 3 };

            using (var publicKey = security.GetCryptoProvider("rsa", new Dictionary<string, string> { { "key", publicBlob.ToHexString(0, publicBlob.Length, true) } }))
            using (var privateKey = security.GetCryptoProvider("rsa", new Dictionary<string, string> { { "key", privateBlob.ToHexString(0, privateBlob.Length, true) } }))
            {
                // A provider built from the public blob only must not claim it can decrypt.
                Assert.False(publicKey.Supports(CryptoTransformKind.Decrypt));
                Assert.Equal(plain, Run(privateKey, CryptoTransformKind.Decrypt, Run(publicKey, CryptoTransformKind.Encrypt, plain)));
            }
        }
    }
}
