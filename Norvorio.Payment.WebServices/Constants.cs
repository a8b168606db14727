namespace Norvorio.Payment.WebServices
{
    public static class Constants
    {
        /// <summary>
        /// Cabeçalho com a chave do cliente de venda
        /// </summary>
        public const string SaleConfigurationKeyHeaderName = "Norvorio-Payment-Client";
    }
}
