/*
 * Carries the acquirer's answer to a void; CancelTransaction holds the same fields except
 * ReturnCode, and adds the stored sale transaction id.
 */
namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Answer to a void.
    /// </summary>
    public class CancelReturn
    {
        public int Status { get; set; }
        public int ReasonCode { get; set; }
        public string ReturnCode { get; set; }
        public string ReturnMessage { get; set; }
        public string Tid { get; set; }
        public string ProofOfSale { get; set; }
        public string AuthorizationCode { get; set; }
    }
}
