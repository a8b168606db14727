/*
 * Pairs the Getnet client id and secret held for a token request with the token answer, whose
 * access_token, token_type and expires_in JSON keys Newtonsoft maps onto AccessToken, TokenType
 * and ExpiresIn.
 */
using Newtonsoft.Json;
using QUATEZO.Framework.Payments.GetNet.API.Model;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Request
{
    /// <summary>
    /// OAuth client credentials, sent as Basic authorization.
    /// </summary>
    public class AuthTokenRequest
    {
        public string GetnetClienteId { get; set; }
        public string GetnetClienteSecret { get; set; }
    }

    public class AuthTokenResponse : AbstractResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
