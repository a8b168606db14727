using Norvorio.Payment.Repositories.Entities;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.Interfaces
{
    /// <summary>
    /// User operations. Include, Update and Inactivate are scoped by sale client, while the lookups take user
    /// or instant buy keys.
    /// </summary>
    public interface IUserService
    {
        IEnumerable<User> GetUsers();

        User GetUser(string userId);

        /// <summary>
        /// Looks up a user by fiscal document, scoped to the sale client.
        /// </summary>
        User GetUserByFiscalDocument(string saleClientKey, string fiscalDocument);

        void Include(string saleClientId, User user);

        void Update(string saleClientKey, User user);

        void Inactivate(string saleClientKey, string userId);

        User GetUserByInstantBuyKey(string instantKey);
    }
}
