/*
 * Contract for a user's addresses, each call keyed by the user's external id; lookups go by
 * address id or zip code, and removal goes through Inactivate.
 */
using Norvorio.Payment.Repositories.Entities;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.Interfaces
{
    public interface IAddressService
    {
        IEnumerable<Address> GetAddresses(string userExternalId);

        Address GetAddress(string userExternalId, string addressId);

        Address GetAddressByZipCode(string userExternalId, string zipCode);

        void Include(string userExternalId, Address address);

        void Update(string userExternalId, Address address);

        void Inactivate(string userExternalId, string addressId);
    }
}
