/*
 * One link entry (method, relation, address), as returned inside CardTokenReturn.
 */
namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class Links
    {
        public string Method { get; set; }
        public string Rel { get; set; }
        public string Href { get; set; }
    }
}
