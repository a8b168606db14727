namespace Norvorio.Payment.Services.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Classe de recursos fortemente tipada para as mensagens de ErrorMessages.resx.
    /// </summary>
    internal class ErrorMessages
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Norvorio.Payment.Services.Properties.ErrorMessages", typeof(ErrorMessages).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Usuário não encontrado.
        /// </summary>
        internal static string UserNotFound => ResourceManager.GetString("UserNotFound", Culture);

        /// <summary>
        /// Endereço não encontrado para o usuário.
        /// </summary>
        internal static string AddressNotFound => ResourceManager.GetString("AddressNotFound", Culture);

        /// <summary>
        /// Nenhuma transação encontrada para a notificação recebida.
        /// </summary>
        internal static string NoTransactionFoundFromNotification => ResourceManager.GetString("NoTransactionFoundFromNotification", Culture);
    }
}
