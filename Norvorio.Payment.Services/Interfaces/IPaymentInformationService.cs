/*
 * Contract for a user's stored payment information and instant buy keys; GetPaymentInformations
 * takes an optional instantBuyKey that defaults to null.
 */
using Norvorio.Payment.Repositories.Entities;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.Interfaces
{
    public interface IPaymentInformationService
    {
        IEnumerable<PaymentInfomation> GetPaymentInformations(string userExternalId, string instantBuyKey = null);

        void AddPaymentInfortmation(string externalId, PaymentInfomation paymentInfomation);

        string AddInstantBuy(User user, Address address, PaymentInfomation paymentInfomation);
        /// <summary>
        /// Unlike the overload above, which returns a key, this one receives the key from the
        /// caller and returns nothing.
        /// </summary>
        void AddInstantBuy(User user, Address address, PaymentInfomation paymentInfomation, string pInstantBuyKey);

        string GetUserInstantKey(User user, Address address, PaymentInfomation paymentInformation);

        void UpdatePaymentInformation(PaymentInfomation paymentInformation);
    }
}
