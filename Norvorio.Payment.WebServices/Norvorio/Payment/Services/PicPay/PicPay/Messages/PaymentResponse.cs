namespace Norvorio.Payment.Services.PicPay.PicPay.Messages
{
    /// <summary>
    /// Answer to POST payments; qrcode stays null on an error answer.
    /// </summary>
    public class PaymentResponse
    {
        public string referenceId { get; set; }
        public string paymentUrl { get; set; }
        public QrCode qrcode { get; set; }
    }

    /// <summary>
    /// content is what the QR code encodes and base64 its image.
    /// </summary>
    public class QrCode
    {
        public string content { get; set; }
        public string base64 { get; set; }
    }
}
