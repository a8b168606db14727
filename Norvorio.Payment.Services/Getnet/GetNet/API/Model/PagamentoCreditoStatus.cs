namespace Norvorio.Payment.Services.Getnet.GetNet.API.Model
{
    /// <summary>
    /// Holds no instance data; it only groups the gateway status strings.
    /// </summary>
    public struct PagamentoCreditoStatus
    {
        /// <summary>
        /// PENDING
        /// </summary>
        public readonly static string Pendente = "PENDING";

        /// <summary>
        /// CANCELED
        /// </summary>
        public readonly static string Cancelado = "CANCELED";

        /// <summary>
        /// APPROVED		
        /// </summary>
        public readonly static string Aprovado = "APPROVED";

        /// <summary>
        /// DENIED
        /// </summary>
        public readonly static string Negado = "DENIED";

        /// <summary>
        /// AUTHORIZED		
        /// </summary>
        public readonly static string Autorizado = "AUTHORIZED";

        /// <summary>
        /// CONFIRMED		
        /// </summary>
        public readonly static string Confirmado = "CONFIRMED";

        /// <summary>
        /// EXPIRED	
        /// </summary>
        public readonly static string Expirado = "EXPIRED";

        /// <summary>
        /// UNPROCESSED	
        /// </summary>
        public readonly static string NaoProcessado = "UNPROCESSED";
    }
}
