/*
 * Builds the card tokenisation body through its constructor, which fills all four properties, and
 * reads back the number_token the answer carries; only card_number and customer_id reach the
 * serialised JSON.
 */
using Newtonsoft.Json;
using QUATEZO.Framework.Payments.GetNet.API.Model;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Request
{
    /// <summary>
    /// Card tokenisation body; the access token and seller id travel as headers.
    /// </summary>
    public class CardTokenRequest
    {
        public CardTokenRequest(string cardNumber, string customerId, string accessToken, string sellerId)
        {
            CardNumber = cardNumber;
            CustomerId = customerId;
            AccessToken = accessToken;
            SellerId = sellerId;
        }

        [JsonProperty("card_number")]
        public string CardNumber { get; set; }

        [JsonProperty("customer_id")]
        public string CustomerId { get; set; }

        /// <summary>
        /// JsonIgnore keeps this token, and SellerId below, out of the body, so a sender has to set
        /// both on the request itself.
        /// </summary>
        [JsonIgnore]
        public string AccessToken { get; set; }

        [JsonIgnore]
        public string SellerId { get; set; }
    }

    public class CardTokenResponse : AbstractResponse
    {
        [JsonProperty("number_token")]
        public string NumberToken { get; set; }
    }
}
