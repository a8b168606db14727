/*
 * Target of ApiClient.RequestExternalId; the single-payment JSON maps onto these snake_case names,
 * and unmatched fields stay at their defaults.
 */
using System;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    public class OrderInformation
    {
        public long id { get; set; }
        public string external_reference { get; set; }
        public DateTime date_approved { get; set; }
        public string status { get; set; }
        public string transactionId { get; set; }
    }
}
