/*
 * Finds, adds, changes and inactivates users.
 */
using System.Collections.Generic;
using Norvorio.Payment.Repositories.Entities;

namespace Norvorio.Payment.Repositories.Interfaces
{
	public interface IUserRepository
	{
		/// <summary>
		/// Every filter is optional; saleClientKey is an int? here.
		/// </summary>
		IEnumerable<User> GetUsers(string externalUserId = null, string fiscalDocument = null, int? saleClientKey = null, string instantBuyKey = null);

		void Include(User user);

		void Update(User user);

		void Inactivate(User user);
	}
}
