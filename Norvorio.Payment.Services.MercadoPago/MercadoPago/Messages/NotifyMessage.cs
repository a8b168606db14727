/*
 * Payload ApiClient.SendMessage serializes to JSON and posts to the clientUrl endpoint.
 */
using System;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    public class NotifyMessage
    {
        public string TransactionId { get; set; }
        public DateTime Confirmation { get; set; }
        public string PaymentStatus { get; set; }
    }
}
