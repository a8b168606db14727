namespace Norvorio.Payment.WebServices.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Classe de recursos fortemente tipada para as mensagens de Messages.resx.
    /// </summary>
    internal class Messages
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Norvorio.Payment.WebServices.Properties.Messages", typeof(Messages).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Modelo inválido ou não informado.
        /// </summary>
        internal static string InvalidModel => ResourceManager.GetString("InvalidModel", Culture);

        /// <summary>
        /// Tipo de endereço inválido. Informe 'C' (comercial) ou 'R' (residencial).
        /// </summary>
        internal static string InvalidAddressTypeFromModel => ResourceManager.GetString("InvalidAddressTypeFromModel", Culture);

        /// <summary>
        /// Indefinido
        /// </summary>
        internal static string Undefined => ResourceManager.GetString("Undefined", Culture);
    }
}
