namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Buyer address sent with a sale.
    /// </summary>
    public class AddressRequest
    {
        public string Street { get; set; }
        public string Number { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }
}
