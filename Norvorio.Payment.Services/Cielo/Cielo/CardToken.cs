namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Card sent to be stored, to get a card token; ExpirationDate is MM/yyyy.
    /// </summary>
    public class CardToken
    {
        public string CustomerName { get; set; }
        public long CardNumber { get; set; }
        public string Holder { get; set; }
        public string ExpirationDate { get; set; }
        public string Brand { get; set; }
    }
}
