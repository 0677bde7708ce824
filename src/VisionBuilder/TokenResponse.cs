/*
 * Newtonsoft.Json model of an OAuth 2.0 token endpoint response, mapping its snake_case fields to
 * properties.
 */
using Newtonsoft.Json;

namespace OneVisionConverter.VisionBuilder
{
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Lifetime of the access token in seconds; 0 when the field is absent.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }
}
