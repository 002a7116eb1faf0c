/*
 * Drives the helper through list-certificates, open-session, get-certificate and sign requests
 * against the SoftHSM tokens the fixture made. Each pin-request is answered with a pin-response
 * that reuses its id. Signatures are checked outside the helper, either with .NET public keys from
 * the fixture's DER certificates or with openssl using rsa.pem. open-session picks the key that
 * later get-certificate and sign requests use, since those requests name no key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace ViscosityTokenHelper.Tests
{
    public class TokenJobTests : IClassFixture<TokenFixture>
    {
        /// <summary>
        /// Every signature in these tests is over this SHA-256 digest, and OpenSslVerifiesPss
        /// writes these same bytes as openssl's input.
        /// </summary>
        private static readonly byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("signed by the token"));
        private readonly TokenFixture token;

        public TokenJobTests(TokenFixture token)
        {
            this.token = token;
        }

        private static object Providers(bool certPrivate = false)
        {
            // certPrivate is set per provider; when it is true, list-certificates asks each token
            // for its PIN.
            return new[] { new { path = HelperProcess.Module, certPrivate } };
        }

        private JsonElement OpenSession(HelperProcess helper, string name, bool certPrivate = false, int pinCacheSeconds = 0)
        {
            // The id is found by listing first and matching the DER, so the tests never build ids
            // themselves.
            string id = token.IdOf(helper.Send(new { id = 1, type = "list-certificates", providers = Providers() }), name);
            return helper.Send(new { id = 2, type = "open-session", providers = Providers(certPrivate), pkcs11Id = id, pinCacheSeconds });
        }

        private static JsonElement Sign(HelperProcess helper, byte[] data, string paddingAlgorithm = null, string saltLength = null)
        {
            // Null paddingAlgorithm and saltLength are still serialized, as JSON nulls.
            return helper.Send(new { id = 5, type = "sign", data = Convert.ToBase64String(data), paddingAlgorithm, hashAlgorithm = "sha256", saltLength });
        }

        private static JsonElement AnswerPin(HelperProcess helper, JsonElement pinRequest, string pin)
        {
            Assert.Equal("pin-request", pinRequest.GetProperty("type").GetString());
            // The response must carry the pin-request's id; these tests cancel by sending an empty
            // pin.
            return helper.Send(new { id = pinRequest.GetProperty("id").GetInt32(), type = "pin-response", pin });
        }

        private static byte[] Signature(JsonElement reply)
        {
            Assert.True(reply.GetProperty("signed").GetBoolean());
            return Convert.FromBase64String(reply.GetProperty("signature").GetString());
        }

        private bool OpenSslVerifiesPss(byte[] signature, string saltLength)
        {
            string hashFile = Path.Combine(token.Dir, "hash.bin"), signatureFile = Path.Combine(token.Dir, "signature.bin");
            File.WriteAllBytes(hashFile, hash);
            File.WriteAllBytes(signatureFile, signature);
            // openssl checks the raw hash against the public key in rsa.pem as a PSS signature
            // over SHA-256; saltLength is passed through as rsa_pss_saltlen, such as max or
            // digest.
            using (Process verify = Process.Start("openssl", new[] { "pkeyutl", "-verify", "-certin", "-inkey", Path.Combine(token.Dir, "rsa.pem"), "-in", hashFile, "-sigfile", signatureFile,
                "-pkeyopt", "digest:sha256", "-pkeyopt", "rsa_padding_mode:pss", "-pkeyopt", "rsa_pss_saltlen:" + saltLength }))
            {
                verify.WaitForExit();
                // Exit code 0 means openssl accepted the signature.
                return verify.ExitCode == 0;
            }
        }

        [Fact]
        public void ListsLeafCertificatesOfEveryToken()
        {
            using (HelperProcess helper = HelperProcess.Start(token))
            {
                // The module path is wrapped in double quotes here, and the helper still loads it.
                JsonElement reply = helper.Send(new { id = 1, type = "list-certificates", providers = new[] { new { path = "\"" + HelperProcess.Module + "\"" } } });
                Assert.True(reply.GetProperty("ok").GetBoolean());
                // Three leaf certificates come back, and the ca certificate is not among them.
                Assert.Equal(3, reply.GetProperty("certificates").GetArrayLength());
                foreach (string name in new[] { "rsa", "ec", "auth" })
                    Assert.StartsWith("pkcs11:", token.IdOf(reply, name));
                Assert.Null(token.IdOf(reply, "ca"));
                // The logs carry CKR_TOKEN_NOT_RECOGNIZED, yet the reply still has ok true.
                Assert.Contains("CKR_TOKEN_NOT_RECOGNIZED", reply.GetProperty("logs").ToString());

                // Each token asks for its PIN; a cancel goes on without login.
                List<string> asked = new List<string>();
                reply = helper.Send(new { id = 2, type = "list-certificates", providers = Providers(true) });
                while (reply.GetProperty("type").GetString() == "pin-request")
                {
                    Assert.False(reply.GetProperty("disconnectOnCancel").GetBoolean());
                    asked.Add(reply.GetProperty("tokenName").GetString());
                    reply = AnswerPin(helper, reply, "");
                }
                // Sorted, because the two tokens may be asked in either order.
                Assert.Equal(new[] { "Token One", "Token Two" }, asked.OrderBy(name => name));
                // With every PIN cancelled, the same three certificates are still listed.
                Assert.Equal(3, reply.GetProperty("certificates").GetArrayLength());
            }
        }

        [Fact]
        public void OpensSessionByUriOrLegacyIdAndGetsCertificate()
        {
            using (HelperProcess helper = HelperProcess.Start(token))
            {
                string uri = token.IdOf(helper.Send(new { id = 1, type = "list-certificates", providers = Providers() }), "rsa");
                // found and providerPath tell which module holds the certificate.
                JsonElement reply = helper.Send(new { id = 2, type = "open-session", providers = Providers(), pkcs11Id = uri });
                Assert.True(reply.GetProperty("found").GetBoolean());
                Assert.Equal(HelperProcess.Module, reply.GetProperty("providerPath").GetString());
                reply = helper.Send(new { id = 3, type = "get-certificate" });
                Assert.Equal(Convert.ToBase64String(token.Der("rsa")), reply.GetProperty("certificate").GetString());

                // Splits the URI into its name=value attributes, unescapes each value and writes
                // every space as \x20, the form the legacy id expects.
                Dictionary<string, string> fields = uri.Substring("pkcs11:".Length).Split(';').Select(field => field.Split('='))
                    .ToDictionary(field => field[0], field => Uri.UnescapeDataString(field[1]).Replace(" ", "\\x20"));
                // The legacy id joins manufacturer, model, serial and token label with slashes,
                // and ends with 01, the same object id as id=%01 in the URI.
                string legacy = string.Join("/", fields["manufacturer"], fields["model"], fields["serial"], fields["token"], "01");
                Assert.True(helper.Send(new { id = 4, type = "open-session", providers = Providers(), pkcs11Id = legacy }).GetProperty("found").GetBoolean());

                // With id %7F the URI names no object, so the reply is found false rather than an
                // error.
                Assert.False(helper.Send(new { id = 5, type = "open-session", providers = Providers(), pkcs11Id = uri.Replace("id=%01", "id=%7F") }).GetProperty("found").GetBoolean());
                // After that failed open, get-certificate reports found false even though earlier
                // opens succeeded.
                Assert.False(helper.Send(new { id = 6, type = "get-certificate" }).GetProperty("found").GetBoolean());

                // An id with only three slash parts is refused with ok false and a message, not
                // with found false.
                reply = helper.Send(new { id = 7, type = "open-session", providers = Providers(), pkcs11Id = "a/b/c" });
                Assert.False(reply.GetProperty("ok").GetBoolean());
                Assert.Equal("Invalid PKCS11 ID", reply.GetProperty("message").GetString());
            }
        }

        [Fact]
        public void SignsWithRsaAndEcKeysAfterPin()
        {
            using (HelperProcess helper = HelperProcess.Start(token))
            {
                // The session opens without a PIN; the first sign then asks for Token One's PIN.
                Assert.True(OpenSession(helper, "rsa").GetProperty("found").GetBoolean());
                // The hex prefix followed by hash is signed with no padding named, and the result
                // is checked as a PKCS#1 v1.5 SHA-256 signature of hash.
                byte[] digestInfo = Convert.FromHexString("3031300d060960864801650304020105000420").Concat(hash).ToArray();
                JsonElement reply = Sign(helper, digestInfo);
                Assert.Equal("Token One", reply.GetProperty("tokenName").GetString());
                reply = AnswerPin(helper, reply, "9999");
                // A wrong PIN brings another pin-request carrying an error, so the same sign can
                // be answered again.
                Assert.Contains("The password was incorrect", reply.GetProperty("error").GetString());
                reply = AnswerPin(helper, reply, "1111");
                RSA rsa = X509CertificateLoader.LoadCertificate(token.Der("rsa")).GetRSAPublicKey();
                Assert.True(rsa.VerifyHash(hash, Signature(reply), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

                // RSA_NO_PADDING signs the block as it is: here the PKCS#1 v1.5 block of the same hash.
                byte[] block = Enumerable.Repeat((byte)0xFF, 256).ToArray();
                // Bytes 0 and 1 become 00 01, and the rest stays FF up to the separator.
                block[0] = 0;
                block[1] = 1;
                // The block is 256 bytes, the modulus length that RSA_NO_PADDING needs. digestInfo
                // is 19 + 32 = 51 bytes, so the zero separator lands at index 204 and digestInfo
                // fills indexes 205 to 255.
                block[256 - digestInfo.Length - 1] = 0;
                digestInfo.CopyTo(block, 256 - digestInfo.Length);
                // No PIN is asked here because the token is still logged in from the earlier sign.
                Assert.True(rsa.VerifyHash(hash, Signature(Sign(helper, block, "RSA_NO_PADDING")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

                Assert.True(OpenSslVerifiesPss(Signature(Sign(helper, hash, "RSA_PKCS1_PSS_PADDING", "max")), "max"));
                // A salt of 32 bytes equals the SHA-256 digest length, so openssl checks it with
                // rsa_pss_saltlen digest.
                Assert.True(OpenSslVerifiesPss(Signature(Sign(helper, hash, "RSA_PKCS1_PSS_PADDING", "32")), "digest"));

                Assert.True(OpenSession(helper, "ec").GetProperty("found").GetBoolean());
                // An empty PIN cancels the login, so the reply has signed false; the next sign
                // asks for the PIN again.
                Assert.False(AnswerPin(helper, Sign(helper, hash), "").GetProperty("signed").GetBoolean());
                ECDsa ec = X509CertificateLoader.LoadCertificate(token.Der("ec")).GetECDsaPublicKey();
                // This ECDsa.VerifyHash overload takes the signature in IEEE P1363 form, so the
                // helper must return that form.
                Assert.True(ec.VerifyHash(hash, Signature(AnswerPin(helper, Sign(helper, hash), "1111"))));
            }
        }

        [Fact]
        public void AlwaysAuthenticateKeyAsksPinForEachSignature()
        {
            using (HelperProcess helper = HelperProcess.Start(token))
            {
                RSA rsa = X509CertificateLoader.LoadCertificate(token.Der("auth")).GetRSAPublicKey();
                // With certPrivate true, even reading the certificate needs Token Two's login.
                Assert.True(OpenSession(helper, "auth", certPrivate: true).GetProperty("found").GetBoolean());
                JsonElement reply = helper.Send(new { id = 3, type = "get-certificate" });
                Assert.Equal("Token Two", reply.GetProperty("tokenName").GetString());
                Assert.Equal(Convert.ToBase64String(token.Der("auth")), AnswerPin(helper, reply, "2222").GetProperty("certificate").GetString());
                // Each of the two signatures is preceded by its own pin-request, because this key
                // asks for its PIN on every use.
                for (int i = 0; i < 2; i++)
                    Assert.True(rsa.VerifyHash(hash, Signature(AnswerPin(helper, Sign(helper, hash, "RSA_PKCS1_PSS_PADDING", "32"), "2222")), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

                // After pinCacheSeconds idle the token is logged out, so the login PIN is asked
                // again before the key's own.
                Assert.True(OpenSession(helper, "auth", certPrivate: true, pinCacheSeconds: 1).GetProperty("found").GetBoolean());
                // Logs in once through get-certificate before the idle wait.
                AnswerPin(helper, helper.Send(new { id = 3, type = "get-certificate" }), "2222");
                // Two seconds exceeds the one-second pinCacheSeconds.
                Thread.Sleep(2000);
                // This PIN answers the login prompt, and the reply is a second pin-request for the
                // key itself.
                reply = AnswerPin(helper, Sign(helper, hash, "RSA_PKCS1_PSS_PADDING", "32"), "2222");
                Assert.True(rsa.VerifyHash(hash, Signature(AnswerPin(helper, reply, "2222")), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
            }
        }

        [Fact]
        public void ErrorsAnswerOkFalseAndLoopGoesOn()
        {
            using (HelperProcess helper = HelperProcess.Start(token))
            {
                // A line that is not JSON gets an error reply with id 0, since no id could be read
                // from it.
                JsonElement reply = helper.Send("not json");
                Assert.Equal(0, reply.GetProperty("id").GetInt32());
                Assert.False(reply.GetProperty("ok").GetBoolean());
                Assert.Equal("Unknown helper request.", helper.Send(new { id = 2, type = "unknown" }).GetProperty("message").GetString());

                OpenSession(helper, "rsa");
                // Invalid base64 is answered with the request's own id and ok false.
                reply = helper.Send(new { id = 4, type = "sign", data = "not base64" });
                Assert.Equal(4, reply.GetProperty("id").GetInt32());
                Assert.False(reply.GetProperty("ok").GetBoolean());

                // Three bytes are no SHA-512 digest, so the token itself refuses the PSS signature.
                reply = AnswerPin(helper, helper.Send(new { id = 5, type = "sign", data = "AAAA", paddingAlgorithm = "RSA_PKCS1_PSS_PADDING", hashAlgorithm = "sha512" }), "1111");
                Assert.False(reply.GetProperty("ok").GetBoolean());
                // pkcs11ReturnValue carries the CKR_ code that the token returned.
                Assert.StartsWith("CKR_", reply.GetProperty("pkcs11ReturnValue").GetString());
                // A later hello still succeeds, which shows the request loop kept running after
                // each error.
                Assert.True(helper.Send(new { id = 6, type = "hello" }).GetProperty("ok").GetBoolean());
            }
        }
    }
}
