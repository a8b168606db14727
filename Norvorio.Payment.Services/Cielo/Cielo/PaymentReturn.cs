namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Payment section of a sale response; Status is one of CieloReturn.PaymentStatus.
    /// </summary>
    public class PaymentReturn
    {
        public string PaymentId { get; set; }
        public string Type { get; set; }
        public int Amount { get; set; }
        public int Status { get; set; }
        public string ReturnCode { get; set; }
        public string ReturnMessage { get; set; }
        public CardRequest CreditCard { get; set; }
        public CardRequest DebitCard { get; set; }
    }
}
