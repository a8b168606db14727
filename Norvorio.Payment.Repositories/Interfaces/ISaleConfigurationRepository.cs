/*
 * Reads a sales configuration and checks sale client credentials.
 */
using Norvorio.Payment.Repositories.Entities;

namespace Norvorio.Payment.Repositories.Interfaces
{
    public interface ISaleConfigurationRepository
    {
        /// <summary>
        /// Takes the sale client id as a string.
        /// </summary>
        SalesConfiguration GetConfiguration(string saleClientId);

        bool IsValidSaleClient(string userName, string password);
    }
}
