using System.Text.Json.Serialization;

namespace ViscosityTokenHelper
{
    /// <summary>
    /// Describes one PKCS#11 module. Path may be quoted. CertPrivate means certificates need a
    /// login to be listed, and ProtectedAuth means the login takes no PIN from the helper.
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
    /// Common header of every message, read first to route a line by ID and type.
    /// </summary>
    internal class TokenHelperEnvelope
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    internal class TokenCertificateInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }
    }
}
