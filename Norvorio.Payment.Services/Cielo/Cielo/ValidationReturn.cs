namespace Norvorio.Payment.Services.Cielo.Cielo
{
    /// <summary>
    /// Answer to the zero-value check; ReturnCode "00" is a valid card.
    /// </summary>
    public class ValidationReturn
    {
        public string ReturnCode { get; set; }
        public string ReturnMessage { get; set; }
    }
}
