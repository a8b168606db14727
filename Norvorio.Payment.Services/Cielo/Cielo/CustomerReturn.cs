namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Buyer echoed in a sale response.
    /// </summary>
    public class CustomerReturn
    {
        public string Name { get; set; }
    }
}
