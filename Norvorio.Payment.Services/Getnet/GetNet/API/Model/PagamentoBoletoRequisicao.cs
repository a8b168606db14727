/*
 * Carries the inputs for a boleto payment request: an amount, an access token, and customer,
 * address, order and Cedente objects.
 */
namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    public class PagamentoBoletoRequisicao
    {
        public string AccessToken { get; set; }
        public decimal Valor { get; set; }
        public Cliente Cliente { get; set; }
        public ClienteEndereco ClienteEndereco { get; set; }
        public Pedido Pedido { get; set; }
        public Cedente Cedente { get; set; }
    }
}
