/*
 * Exposes stored payment information and instant-buy keys by forwarding each call to an injected
 * repository, with no checks of its own. The only logic it adds is making instant-buy keys: one
 * overload generates a new GUID string and returns it, and the other stores under a key the caller
 * supplies. Both use the same repository add-or-update call.
 */
using System;
using System.Collections.Generic;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Interfaces;

namespace Norvorio.Payment.Services
{
    public class PaymentInformationService : IPaymentInformationService
    {
        private readonly IPaymentInformationRepository _paymentInformationRepository;
        public PaymentInformationService(IPaymentInformationRepository paymentInformationRepository)
        {
            _paymentInformationRepository = paymentInformationRepository;
        }

        /// <summary>
        /// A null instantBuyKey is passed to the repository unchanged, so what a null key means is
        /// decided there.
        /// </summary>
        public IEnumerable<PaymentInfomation> GetPaymentInformations(string userExternalId, string instantBuyKey = null)
        {
            return _paymentInformationRepository.GetPaymentInfomations(userExternalId,instantBuyKey);
        }

        public void AddPaymentInfortmation(string externalId, PaymentInfomation paymentInfomation)
        {
            _paymentInformationRepository.Include(externalId, paymentInfomation);
        }

        public string AddInstantBuy(User user, Address address, PaymentInfomation paymentInfomation)
        {
            // A new GUID gives each call a fresh key, in the default hyphenated 36-character form.
            // It is returned so the caller can keep it for later lookups.
            var instantBuyKey = Guid.NewGuid().ToString();
            _paymentInformationRepository.AddOrUpdateInstantBuyKey(instantBuyKey, user, address, paymentInfomation);

            return instantBuyKey;
        }


        /// <summary>
        /// Unlike the overload above, nothing is generated or returned here; the caller's key goes
        /// straight to the same add-or-update call.
        /// </summary>
        public void AddInstantBuy(User user, Address address, PaymentInfomation paymentInfomation, string pInstantBuyKey)
        {

            _paymentInformationRepository.AddOrUpdateInstantBuyKey(pInstantBuyKey, user, address, paymentInfomation);
        }

        public string GetUserInstantKey(User user, Address address, PaymentInfomation paymentInformation)
        {
            return _paymentInformationRepository.GetInstantBuyInformation(user,address,paymentInformation);
        }

        public void UpdatePaymentInformation(PaymentInfomation paymentInformation)
        {
            _paymentInformationRepository.Update(paymentInformation);
        }
    }
}
