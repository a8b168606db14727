namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    // Customer, customer address, boleto issuer, credit details and city of the Model requests and
    // responses: only property types there, with no member read or written.
    public class Cliente
    {
    }

    public class ClienteEndereco
    {
    }

    public class Cedente
    {
    }

    public class Credito
    {
    }

    public class Cidade
    {
    }
}
