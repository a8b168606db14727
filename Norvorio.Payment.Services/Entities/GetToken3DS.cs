using Newtonsoft.Json;

namespace Norvorio.Payment.Services.Entities
{
    /// <summary>
    /// The acquirer's 3-D Secure access token answer.
    /// </summary>
    public class GetToken3DS
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
