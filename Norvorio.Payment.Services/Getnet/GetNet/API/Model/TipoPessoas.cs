/*
 * Same two members and values as ClienteTipos; zero matches neither.
 */
namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    public enum TipoPessoas
    {
        PessoaFisica = 1,
        PessoaJuridica = 2
    }
}
