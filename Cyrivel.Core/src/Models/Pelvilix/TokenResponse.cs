using Newtonsoft.Json;

namespace Cyrivel.Core.Models.Pelvilix
{
    /// <summary>
    /// The OAuth2 token endpoint's answer, as OAuth2Client stores it in a_system_parameter and
    /// PelvilixAPI sends its access token as a Bearer header.
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>Lifetime of the access token in seconds.</summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
