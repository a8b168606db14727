/*
 * Shape of a sale response, with the integer payment status codes that CreditCielo compares
 * against and maps to TransactionStatus.
 */
using System.Net;

namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class CieloReturn
    {
        /// <summary>
        /// Not read from the body in the error path: RequestCielo sets it from the HTTP status only
        /// when the call fails with a response.
        /// </summary>
        public HttpStatusCode HttpStatusCode { get; set; }
        public string MerchantOrderId { get; set; }
        public CustomerReturn Customer { get; set; }
        public PaymentReturn Payment { get; set; }
        public CaptureReturn Capture { get; set; }

        /// <summary>
        /// Statuses are int constants so they can serve as switch case labels in
        /// GetTransactionStatusCielo. The numbers are not contiguous, so any new code needs its own
        /// constant.
        /// </summary>
        public static class PaymentStatus
        {
            public const int NotFinished = 0;                   //Aguarda retornar do banco emissor.
            public const int Authorized = 1;                    //Autorizado.
            public const int PaymentConfirmed = 2;              //Confirmado.
            public const int Denied = 3;                        //Não Autorizado.
            public const int Captured = 6;                      //Capturado.
            /// <summary>
            /// Capture compares the result of its fallback void against this value to choose which
            /// error message it throws.
            /// </summary>
            public const int Voided = 10;                       //Transação Cancelada.
            public const int Refunded = 11;                     //Estornada
            public const int Pending = 12;                      //Pendente.
            public const int Aborted = 13;                      //Cancelado
            public const int Scheduled = 20;                    //Agendado.
            public const int TransactionVoided = 9;             //Cancelado
        }
    }
}
