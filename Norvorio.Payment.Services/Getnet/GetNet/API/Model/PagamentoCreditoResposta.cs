/*
 * Carries a card payment outcome: success flag and error fields, payment, seller and order
 * identifiers, amount, currency, status text, receive time, a Credito detail object and the raw
 * response text.
 */
using System;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    public class PagamentoCreditoResposta
    {
        public bool Sucesso { get; set; }
        public string ErroMensagem { get; set; }
        public string ErroDescription { get; set; }
        public string Erro { get; set; }
        public string PaymentId { get; set; }
        public string SellerId { get; set; }
        /// <summary>
        /// Amount is an int while the request's PaymentValue is a decimal; nothing here converts
        /// between them.
        /// </summary>
        public int Amount { get; set; }
        public string Currency { get; set; }
        public string OrderId { get; set; }
        public string IdentificadorPedido { get; set; }
        /// <summary>
        /// A plain string; PagamentoCreditoStatus offers string constants such as Aprovado to
        /// compare it with.
        /// </summary>
        public string Status { get; set; }
        public DateTime ReceiveAt { get; set; }
        public Credito Credito { get; set; }
        public string RawResponse { get; set; }
    }
}
