/*
 * Reads and changes the addresses of the user given by userExternalId.
 */
using System.Collections.Generic;
using Norvorio.Payment.Repositories.Entities;

namespace Norvorio.Payment.Repositories.Interfaces
{
	public interface IAddressRepository
	{
		/// <summary>
		/// Each filter after the user id defaults to null.
		/// </summary>
		IEnumerable<Address> GetAddresses(string userExternalId, string externalId = null
			, string zipCode = null, string instantBuyKey = null);

    void Include(string userExternalId, Address address);

    void Update(string userExternalId, Address address);

    /// <summary>
    /// Takes the address itself, so the caller must hold it.
    /// </summary>
    void Inactivate(string userExternalId, Address address);
  }
}
