using System;
using System.Collections.Generic;
using System.Linq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;

namespace Norvorio.Payment.Services
{
    /// <summary>
    /// Serviço de usuários
    /// </summary>
    public class UserService : IUserService
    {
        private readonly IUserRepository _repository;
        private readonly ISaleConfigurationRepository _configurationRepository;

        /// <summary>
        /// Construtor do Serviço de Usuários
        /// </summary>
        /// <param name="repository">Repositório de Usuários</param>
        /// <param name="configurationRepository">Repositório de Configurações de Venda</param>
        public UserService(IUserRepository repository, ISaleConfigurationRepository configurationRepository)
        {
            this._repository = repository;
            this._configurationRepository = configurationRepository;
        }

        /// <summary>
        /// Listar todos os usuários de todos os SaleClients
        /// </summary>
        public IEnumerable<User> GetUsers()
        {
            return _repository.GetUsers();
        }

        /// <summary>
        /// Obtém o usuário pelo id externo
        /// </summary>
        public User GetUser(string userId)
        {
            return _repository.GetUsers(externalUserId: userId).FirstOrDefault();
        }

        public User GetUserByFiscalDocument(string saleClientKey, string fiscalDocument)
        {
            var configuration = _configurationRepository.GetConfiguration(saleClientKey);
            if (configuration == null)
            {
                throw new SaleConfigurationNotFound();
            }

            // Convert.ToInt32 throws OverflowException if SaleClientId exceeds Int32 range. A
            // missing customer returns null, not an exception.
            return _repository.GetUsers(fiscalDocument: fiscalDocument, saleClientKey: Convert.ToInt32(configuration.SaleClientId)).FirstOrDefault();
        }

        /// <summary>
        /// Inclui um usuário
        /// </summary>
        /// <exception cref="SaleConfigurationNotFound"></exception>
        public void Include(string saleClientKey, User user)
        {
            var configuration = _configurationRepository.GetConfiguration(saleClientKey);
            if (configuration == null)
            {
                throw new SaleConfigurationNotFound();
            }
            // The merchant comes from the resolved configuration, overwriting whatever
            // SaleClientId the caller set.
            user.SaleClientId = configuration.SaleClientId;
            _repository.Include(user);
        }

        /// <summary>
        /// Atualiza um usuário
        /// </summary>
        /// <exception cref="SaleConfigurationNotFound"></exception>
        /// <exception cref="NoDataFoundException"></exception>
        public void Update(string saleClientKey, User user)
        {
            var configuration = _configurationRepository.GetConfiguration(saleClientKey);
            if (configuration == null)
            {
                throw new SaleConfigurationNotFound();
            }
            // The lookup is scoped to the merchant's SaleClientId, so an external id that belongs
            // to another merchant's customer yields NoDataFoundException rather than an update
            // across merchants.
            var userDatabase = _repository.GetUsers(externalUserId: user.ExternalId, saleClientKey: Convert.ToInt32(configuration.SaleClientId)).FirstOrDefault();
            if (userDatabase == null)
            {
                throw new NoDataFoundException("Usuário com id externo " + user.ExternalId + " não foi encontrado");
            }

            // Only these profile fields are copied onto the stored entity; any other field on the
            // incoming user is ignored, and the stored values are what get saved.
            userDatabase.FullName = user.FullName;
            userDatabase.Email = user.Email;
            userDatabase.BirthDate = user.BirthDate;
            userDatabase.FiscalDocument = user.FiscalDocument;
            userDatabase.Ddd = user.Ddd;
            userDatabase.PhoneNumber = user.PhoneNumber;
            userDatabase.Gender = user.Gender;
            // Re-stamping SaleClientId keeps the stored customer bound to the configuration that
            // was just resolved, whatever value arrived on the incoming user.
            userDatabase.SaleClientId = configuration.SaleClientId;
            _repository.Update(userDatabase);
        }

        /// <summary>
        /// Inativa um usuário
        /// </summary>
        /// <exception cref="SaleConfigurationNotFound"></exception>
        /// <exception cref="NoDataFoundException"></exception>
        public void Inactivate(string saleClientKey, string userId)
        {
            var configuration = _configurationRepository.GetConfiguration(saleClientKey);
            if (configuration == null)
            {
                throw new SaleConfigurationNotFound();
            }
            // Like Update, the lookup is scoped to the merchant's SaleClientId, so another
            // merchant's customer yields NoDataFoundException and stays active.
            var userDatabase = _repository.GetUsers(externalUserId: userId, saleClientKey: Convert.ToInt32(configuration.SaleClientId)).FirstOrDefault();
            if (userDatabase == null)
            {
                throw new NoDataFoundException("Usuário com id externo " + userId + " não foi encontrado");
            }
            _repository.Inactivate(userDatabase);
        }

        /// <summary>
        /// Obtém o usuário de acordo com a chave de compra instantânea
        /// </summary>
        /// <param name="instantKey">A chave da compra instantânea</param>
        public User GetUserByInstantBuyKey(string instantKey)
        {
            // SingleOrDefault throws when more than one customer shares the saved-card key, so the
            // key is expected to be unique across all merchants; no match returns null.
            return _repository.GetUsers(instantBuyKey: instantKey).SingleOrDefault();
        }
    }
}
