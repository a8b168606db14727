/*
 * Holds the card token and link returned by the card endpoint, parsed in CreateCardToken.
 */
namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class CardTokenReturn
    {
        public string CardToken { get; set; }
        public Links Links { get; set; }
    }
}
