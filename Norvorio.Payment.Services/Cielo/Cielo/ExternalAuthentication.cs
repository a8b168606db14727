/*
 * Carries Cavv, Xid and Eci values, sent inside PaymentRequest.ExternalAuthentication.
 */
namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class ExternalAuthentication
    {
        public string Cavv { get; set; }
        public string Xid { get; set; }
        public int Eci { get; set; }
    }
}
