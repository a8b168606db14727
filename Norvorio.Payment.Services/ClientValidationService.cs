/*
 * Answers whether a field validation applies to a sale client by passing the client key and
 * validation name to the repository's ShouldValidate and returning its answer.
 */
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Interfaces;

namespace Norvorio.Payment.Services
{
    public class ClientValidationService : IClientValidationService
    {
        private readonly IClientValidationRepository _clientValidationRepository;

        public ClientValidationService(IClientValidationRepository clientValidationRepository)
        {
            _clientValidationRepository = clientValidationRepository;
        }

        public bool ShouldEvaluate(string saleClientKey, string fieldValidationName)
        {
            return _clientValidationRepository.ShouldValidate(saleClientKey, fieldValidationName);
        }
    }
}
