/*
 * Values start at 0, so an unset value reads as PagamentoAVista.
 */
namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    public enum TiposDeTransacao
    {
        PagamentoAVista = 0,
        PagamentoParceladoSemJuros = 1,
        PagamentoParceladoComJuros = 2
    }
}
