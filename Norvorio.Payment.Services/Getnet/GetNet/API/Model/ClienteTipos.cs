/*
 * Two customer types valued 1 and 2, so default zero matches neither.
 */
namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    public enum ClienteTipos
    {
        PessoaFisica = 1,
        PessoaJuridica = 2
    }
}
