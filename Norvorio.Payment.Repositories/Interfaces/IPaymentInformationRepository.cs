/*
 * Reads and stores payment methods and instant buy keys for a user.
 */
using System.Collections.Generic;
using Norvorio.Payment.Repositories.Entities;

namespace Norvorio.Payment.Repositories.Interfaces
{
  public interface IPaymentInformationRepository
  {
    IEnumerable<PaymentInfomation> GetPaymentInfomations(string userExternalId, string instantBuyKey = null);
    void Include(string userExternalId, PaymentInfomation paymentInfomation);
    /// <summary>
    /// Takes the instant buy key together with the user, address and payment method it belongs to.
    /// </summary>
    void AddOrUpdateInstantBuyKey(string instantBuyKey, User user, Address address, PaymentInfomation paymentInfomation);
    /// <summary>
    /// Returns a string built from the same three objects.
    /// </summary>
    string GetInstantBuyInformation(User user, Address address, PaymentInfomation paymentInformation);
    void Update(PaymentInfomation paymentInformation);
    /// <summary>
    /// Takes a transaction id, not a payment method.
    /// </summary>
    void UpdateQRCode(string transactionId);
  }
}
