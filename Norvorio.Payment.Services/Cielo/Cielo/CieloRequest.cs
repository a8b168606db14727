/*
 * Sale request that RequestCielo serializes with JavaScriptSerializer. Properties marked
 * ScriptIgnore stay local and are left out of the JSON body, so only MerchantOrderId, Customer and
 * Payment are sent.
 */
using System.Web.Script.Serialization;

namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class CieloRequest
    {
        [ScriptIgnore]
        public string CieloOrderId { get; set; }
        [ScriptIgnore]
        public int PaygateOrderId { get; set; }
        public string MerchantOrderId { get; set; }
        [ScriptIgnore]
        public int PrvId { get; set; }
        [ScriptIgnore]
        public string ItemDescription { get; set; }
        [ScriptIgnore]
        public string Session { get; set; }
        public CustomerRequest Customer { get; set; }
        public PaymentRequest Payment { get; set; }
    }
}
