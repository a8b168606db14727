namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Answer to a capture; ReturnCode "6" is a successful capture.
    /// </summary>
    public class CaptureReturn
    {
        public int Status { get; set; }
        public string ReturnCode { get; set; }
        public string ReturnMessage { get; set; }
        public string AuthorizationCode { get; set; }
        public string ProofOfSale { get; set; }
    }
}
