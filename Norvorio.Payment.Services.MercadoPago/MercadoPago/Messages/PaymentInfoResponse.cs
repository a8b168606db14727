/*
 * Reply of ApiClient.RequestPaymentInfo; from each search result, only status is kept.
 */
using System.Collections.Generic;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    public class PaymentInfoResponse
    {
        public List<Results> results { get; set; }

        public class Results
        {
            public string status { get; set; }
        }
    }
}
