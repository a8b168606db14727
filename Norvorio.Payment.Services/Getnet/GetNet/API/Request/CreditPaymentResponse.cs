/*
 * Maps a credit payment answer onto CreditPaymentResponse, whose credit part becomes a
 * CreditResponse and whose details array becomes a list of PaymentDetail; Newtonsoft fills each
 * property from the snake_case key named in its JsonProperty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using QUATEZO.Framework.Payments.GetNet.API.Model;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Request
{
    /// <summary>
    /// Answer to a credit payment: Credit when approved, Details (error_code "PAYMENTS-xxx") when
    /// refused.
    /// </summary>
    public class CreditPaymentResponse : AbstractResponse
    {
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }

        [JsonProperty("order_id")]
        public string OrderId { get; set; }

        /// <summary>
        /// Same cents unit as the request's Amount, so 1050 reads as 10.50.
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("credit")]
        public CreditResponse Credit { get; set; }

        /// <summary>
        /// Starts as an empty list, so it stays non-null when the answer has no details key at all.
        /// </summary>
        [JsonProperty("details")]
        public List<PaymentDetail> Details { get; set; } = new List<PaymentDetail>();
    }

    public class CreditResponse
    {
        [JsonProperty("authorization_code")]
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// Nullable, so a missing or null authorized_at leaves it null instead of failing
        /// deserialisation.
        /// </summary>
        [JsonProperty("authorized_at")]
        public DateTime? AuthorizedAt { get; set; }

        [JsonProperty("reason_code")]
        public string ReasonCode { get; set; }

        [JsonProperty("reason_message")]
        public string ReasonMessage { get; set; }

        [JsonProperty("acquirer")]
        public string Acquirer { get; set; }

        [JsonProperty("acquirer_transaction_id")]
        public string AcquirerTransactionId { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }
    }

    public class PaymentDetail
    {
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }

        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("authorization_code")]
        public string AuthorizationCode { get; set; }
    }
}
