/*
 * Data shapes for the JSON lines exchanged between the helper and its parent, each property name
 * fixed with JsonPropertyName to match the camelCase policy Program uses.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ViscosityTokenHelper
{
    /// <summary>
    /// One PKCS#11 module to load: Path may be wrapped in double quotes, CertPrivate asks for a
    /// login before listing, and ProtectedAuth makes that login use the token's protected path
    /// without a PIN.
    /// </summary>
    internal class TokenProviderInfo
    {
        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("certPrivate")]
        public bool CertPrivate { get; set; }

        [JsonPropertyName("protectedAuth")]
        public bool ProtectedAuth { get; set; }
    }

    /// <summary>
    /// Every line is first read into this shape to route it and keep its id for error replies; the
    /// line's other properties are ignored.
    /// </summary>
    internal class TokenHelperEnvelope
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Id is the pkcs11: URI that FindPKCS11Session accepts back; Certificate is the base64 of the
    /// certificate bytes read from the token.
    /// </summary>
    internal class TokenCertificateInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }
    }

    /// <summary>
    /// One shape serves every reply; fields left null are omitted through the serializer options,
    /// so each reply carries only what its handler sets.
    /// </summary>
    internal class TokenHelperResponse
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("pkcs11ReturnValue")]
        public string Pkcs11ReturnValue { get; set; }

        [JsonPropertyName("certificates")]
        public List<TokenCertificateInfo> Certificates { get; set; }

        [JsonPropertyName("logs")]
        public List<string> Logs { get; set; }

        /// <summary>
        /// Nullable, like Signed, so a reply that does not set it leaves it out of the JSON.
        /// </summary>
        [JsonPropertyName("found")]
        public bool? Found { get; set; }

        [JsonPropertyName("providerPath")]
        public string ProviderPath { get; set; }

        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }

        [JsonPropertyName("signed")]
        public bool? Signed { get; set; }

        [JsonPropertyName("signature")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// Sent with the ID of the request being served; the parent answers with a pin-response of
    /// the same ID.
    /// </summary>
    internal class TokenPinRequest
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("tokenName")]
        public string TokenName { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; }

        [JsonPropertyName("disconnectOnCancel")]
        public bool DisconnectOnCancel { get; set; }
    }

    /// <summary>
    /// A null or empty PIN cancels the login.
    /// </summary>
    internal class TokenPinResponse
    {
        [JsonPropertyName("pin")]
        public string Pin { get; set; }
    }
}
