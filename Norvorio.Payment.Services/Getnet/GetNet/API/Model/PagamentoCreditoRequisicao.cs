/*
 * Gathers the inputs for a card payment request: card fields and a number token, amount,
 * installment count, transaction type, customer, billing address, order, client IP, access token
 * and a fingerprint id. It only holds values and checks none of them.
 */
namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    public class PagamentoCreditoRequisicao
    {
        public string UserIPAddress { get; set; }
        public string AccessToken { get; set; }
        public string NumberToken { get; set; }
        public string NameInCard { get; set; }
        public string CardNumber { get; set; }
        public string SecureCode { get; set; }
        public decimal PaymentValue { get; set; }
        public int Installments { get; set; }
        /// <summary>
        /// Expiry month and year are strings, so any padding or format is kept exactly as the
        /// caller sets it.
        /// </summary>
        public string CardExpirationMonth { get; set; }
        public string CardExpirationYear { get; set; }
        public TiposDeTransacao TransactionType { get; set; }
        public Cliente Client { get; set; }
        public PedidoEnderecoFatura OrderAddress { get; set; }
        public Pedido Order { get; set; }
        public string FingerPrintId { get; set; }
    }
}
