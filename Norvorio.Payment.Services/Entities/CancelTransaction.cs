namespace Norvorio.Payment.Services.Entities
{
    /// <summary>
    /// Result of a cancellation by order key: the stored status id and the acquirer's answer.
    /// </summary>
    public class CancelTransaction
    {
        public string SaleTransactionId { get; set; }
        public int Status { get; set; }
        public string AuthorizationCode { get; set; }
        public string Tid { get; set; }
        public string ReturnMessage { get; set; }
        public string ProofOfSale { get; set; }
        public int ReasonCode { get; set; }
    }
}
