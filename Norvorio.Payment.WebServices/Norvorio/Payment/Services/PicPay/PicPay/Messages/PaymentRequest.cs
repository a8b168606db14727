namespace Norvorio.Payment.Services.PicPay.PicPay.Messages
{
    /// <summary>
    /// Body for POST payments; property names are PicPay's JSON keys. value is in reais, e.g. 1050
    /// cents becomes 10.50.
    /// </summary>
    public class PaymentRequest
    {
        public string referenceId { get; set; }
        public string callbackUrl { get; set; }
        public decimal value { get; set; }
        public Buyer buyer { get; set; }
    }

    public class Buyer
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string document { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
    }
}
