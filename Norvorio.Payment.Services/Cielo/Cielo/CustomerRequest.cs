namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Buyer sent with a sale.
    /// </summary>
    public class CustomerRequest
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Identity { get; set; }
        public AddressRequest Address { get; set; }
    }
}
