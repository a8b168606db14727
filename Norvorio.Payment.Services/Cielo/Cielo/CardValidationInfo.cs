namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Card sent to the zero-value check: full card data, or CardToken for a stored card.
    /// </summary>
    public class CardValidationInfo
    {
        public string CardToken { get; set; }
        public long? CardNumber { get; set; }
        public string Holder { get; set; }
        public string ExpirationDate { get; set; }
        public string SecurityCode { get; set; }
        public bool SaveCard { get; set; }
        public string Brand { get; set; }
    }
}
