namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Card of a sale: full card data, or CardToken for a stored card; responses carry it with the number masked.
    /// </summary>
    public class CardRequest
    {
        public string CardNumber { get; set; }
        public string Holder { get; set; }
        public string ExpirationDate { get; set; }
        public string SecurityCode { get; set; }
        public string Brand { get; set; }
        public bool SaveCard { get; set; }
        public string CardToken { get; set; }
    }
}
