/*
 * Payment part of CieloRequest; CreditCard or DebitCard holds the card. Amount carries
 * ScriptIgnore, so the JavaScriptSerializer in RequestCielo leaves it out of the JSON body.
 */
using System.Web.Script.Serialization;

namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class PaymentRequest
    {
        public string Type { get; set; }
        [ScriptIgnore]
        public int Amount { get; set; }
        public int Installments { get; set; }
        public bool Authenticate { get; set; }
        public CardRequest CreditCard { get; set; }
        public ExternalAuthentication ExternalAuthentication { get; set; }
        public CardRequest DebitCard { get; set; }
    }
}
