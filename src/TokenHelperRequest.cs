/*
 * Carries one request deserialized from JSON with System.Text.Json, each property bound to the key
 * named in its attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ViscosityTokenHelper
{
    class TokenHelperRequest
    {
        /// <summary>
        /// Id is an int, so an id sent as a quoted string or a fraction fails deserialization under
        /// default options.
        /// </summary>
        [JsonPropertyName("id")]
        public int Id { get; set; }
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("providers")]
        public List<TokenProviderInfo> Providers { get; set; }
        [JsonPropertyName("pkcs11Id")]
        public string Pkcs11Id { get; set; }
        [JsonPropertyName("pinCacheSeconds")]
        public int PinCacheSeconds { get; set; }
        [JsonPropertyName("data")]
        public string Data { get; set; }
        [JsonPropertyName("paddingAlgorithm")]
        public string PaddingAlgorithm { get; set; }
        [JsonPropertyName("hashAlgorithm")]
        public string HashAlgorithm { get; set; }
        /// <summary>
        /// SaltLength is a string, so a bare JSON number here fails to bind under default options.
        /// </summary>
        [JsonPropertyName("saltLength")]
        public string SaltLength { get; set; }
        /// <summary>
        /// Keys absent from the JSON leave defaults: false here, 0 for the ints, null for the
        /// strings and the list.
        /// </summary>
        [JsonPropertyName("retry")]
        public bool Retry { get; set; }
    }
}
