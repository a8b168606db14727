/*
 * Exposes a user's addresses by passing each read and write to the address repository, scoped by
 * the user's external id. Single-address lookups narrow the repository's list: by address id the
 * match must be unique, while by zip code the first match wins. Inactivation first reads the
 * address through the same id lookup, so an unknown id raises NoDataFoundException before the
 * repository is asked to inactivate anything.
 */
using System.Collections.Generic;
using System.Linq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;

namespace Norvorio.Payment.Services
{
    public class AddressService : IAddressService
    {
        private readonly IAddressRepository _addressRepository;

        public AddressService(IAddressRepository addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public IEnumerable<Address> GetAddresses(string userExternalId)
        {
            return _addressRepository.GetAddresses(userExternalId);
        }

        public Address GetAddress(string userExternalId, string addressId)
        {
            // SingleOrDefault returns null when nothing matches, but throws if the repository
            // yields two addresses for the same id.
            return _addressRepository.GetAddresses(userExternalId, addressId).SingleOrDefault();
        }

        public Address GetAddressByZipCode(string userExternalId, string zipCode)
        {
            return _addressRepository.GetAddresses(userExternalId, zipCode: zipCode).FirstOrDefault();
        }

        public void Include(string userExternalId, Address address)
        {
            _addressRepository.Include(userExternalId, address);
        }

        public void Update(string userExternalId, Address address)
        {
            _addressRepository.Update(userExternalId, address);
        }

        public void Inactivate(string userExternalId, string addressId)
        {
            var address = GetAddress(userExternalId, addressId);

            if (address == null)
            {
                throw new NoDataFoundException($"Nenhum endereço encontrado para o usuário {userExternalId} com id externo {addressId}");
            }

            _addressRepository.Inactivate(userExternalId, address);
        }
    }
}
