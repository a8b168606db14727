/*
 * Two data-only classes of string properties with no logic; StatusResponse repeats the
 * authorizationId and referenceId properties of StatusModel and adds status.
 */
namespace Norvorio.Payment.Services.PicPay.PicPay.Messages
{
    public class StatusModel
    {
        public string TransactionId { get; set; }
        public string referenceId { get; set; }
        public string authorizationId { get; set; }
    }

    public class StatusResponse
    {
        public string authorizationId { get; set; }
        public string referenceId { get; set; }
        public string status { get; set; }
    }
}
