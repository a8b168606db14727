/*
 * Carries a boleto payment outcome: a success flag, two error text fields, payment and seller
 * identifiers, and the amount.
 */
namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    public class PagamentoBoletoResposta
    {
        public bool Sucesso { get; set; }
        public string ErroMensagem { get; set; }
        public string Erro { get; set; }
        public string PaymentId { get; set; }
        public string SellerId { get; set; }
        public decimal Valor { get; set; }
    }
}
