namespace Norvorio.Payment.Services.PicPay.PicPay.Messages
{
    /// <summary>
    /// Body for POST payments/{referenceId}/cancellations; authorizationId is null while unpaid.
    /// </summary>
    public class CancellationRequest
    {
        public string authorizationId { get; set; }
    }

    /// <summary>
    /// cancellationId stays null when PicPay did not cancel.
    /// </summary>
    public class CancellationResponse
    {
        public string referenceId { get; set; }
        public string cancellationId { get; set; }
    }
}
