/*
 * Turns a PaymentTransaction, its buyer and address into Stone or MundiPagg sale requests. It then
 * maps each gateway's sale, manage, query, cancel and notification answers back onto the stored
 * Transaction, Error, AntiFraudAnalysis and PaymentInfomation entities. Every gateway status text
 * goes through the one StatusIdOf switch. An unrecognised status keeps the transaction's current
 * status id, or gives 0 on a new MundiPagg sale. The private StoneSale and MundiPaggOrder helpers
 * fix a single card transaction of the full amount in one installment, and the public builders add
 * card data, an address or a stored-card key on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GatewayApiClient.DataContracts;
using GatewayApiClient.Utility;
using MundiAPI.PCL.Models;
using Newtonsoft.Json;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services.Entities;
using StoneErrorItem = GatewayApiClient.DataContracts.ErrorItem;

namespace Norvorio.Payment.Services.Extensions
{
    /// <summary>
    /// Builds the gateway requests from a payment and adapts the gateways' answers to the stored
    /// entities. Card numbers are kept only masked and as a salted hash.
    /// </summary>
    public static class PaymentTransactionExtension
    {
        /// <summary>
        /// Prefixed to the card number before hashing. Changing it changes every hash, so new
        /// hashes would stop equalling the EvaluationData values computed before.
        /// </summary>
        private const string CardHashSalt = "Norvorio.Payment.CardHash";

        /// <summary>
        /// Salted SHA-256 of the card number, in hex: the same card always gives the same hash.
        /// </summary>
        public static string GetSaltHash(this long cardNumber)
        {
            // The number is formatted with the invariant culture, so the hashed text is plain
            // digits on any machine. Each of the 32 digest bytes becomes two lowercase hex
            // characters, giving a 64-character string.
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(CardHashSalt + cardNumber.ToString(CultureInfo.InvariantCulture))).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Builds the stored card record: the masked number and the salted hash go in, and the
        /// record is marked valid and dated now. CreditCardEncrypted is copied as given, and no
        /// field holds the plain card number.
        /// </summary>
        public static PaymentInfomation AdaptPaymentInformationFromSaleResponse(this PaymentTransaction paymentTransaction)
        {
            return new PaymentInfomation
            {
                MaskedCreditCard = paymentTransaction.CardNumber.MaskCreditCardNumber(),
                HolderName = paymentTransaction.HolderName,
                CreditCardBrand = paymentTransaction.CreditCardBrand,
                ValidThru = paymentTransaction.ValidThru,
                IsValid = true,
                EvaluationData = paymentTransaction.CardNumber.GetSaltHash(),
                CreditCardEncrypted = paymentTransaction.CreditCardEncrypted,
                RegistrationDate = DateTime.Now
            };
        }

        #region Stone

        /// <summary>
        /// Full-card Stone sale. The number is sent as invariant-culture digits, expiry month and
        /// year come from ValidThru, and brand and country are mapped to Stone's enums. With a null
        /// address no BillingAddress is sent, and a null Country is mapped from an empty string.
        /// </summary>
        public static CreateSaleRequest CreateStoneSaleRequest(this PaymentTransaction paymentTransaction, User user, Address address, SalesConfiguration configuration, string saleTransactionId, bool enableAntiFraud)
        {
            return StoneSale(paymentTransaction, user, saleTransactionId, enableAntiFraud, new CreditCard
            {
                CreditCardNumber = paymentTransaction.CardNumber.ToString(CultureInfo.InvariantCulture),
                HolderName = paymentTransaction.HolderName,
                SecurityCode = paymentTransaction.SecurityCode,
                ExpMonth = paymentTransaction.ValidThru.Month,
                ExpYear = paymentTransaction.ValidThru.Year,
                CreditCardBrand = paymentTransaction.CreditCardBrand.GetCardBrandFromStoneEnum(),
                BillingAddress = address == null ? null : new BillingAddress
                {
                    Street = address.Street,
                    Number = address.HouseNumber.ToString(CultureInfo.InvariantCulture),
                    Complement = address.Complement,
                    District = address.District,
                    City = address.City,
                    State = address.State,
                    ZipCode = address.ZipCode,
                    Country = (address.Country ?? string.Empty).GetCountryFromStoneEnum()
                }
            });
        }

        /// <summary>
        /// Charges the card the gateway keeps under paymentTransaction.InstantBuyKey (a GUID).
        /// </summary>
        public static CreateSaleRequest CreateStoneInstantSaleRequest(this PaymentTransaction paymentTransaction, User user, Address address, SalesConfiguration configuration, string saleTransactionId, bool enableAntiFraud)
        {
            // Guid.Parse throws when InstantBuyKey is null or not a GUID, so no request is built
            // around a bad key.
            return StoneSale(paymentTransaction, user, saleTransactionId, enableAntiFraud, new CreditCard { InstantBuyKey = Guid.Parse(paymentTransaction.InstantBuyKey) });
        }

        /// <summary>
        /// Stone order shell: the order reference is the sale transaction id and the buyer comes
        /// from user. The single card transaction carries ValueInCents in one installment,
        /// referenced by ClientOrderId.
        /// </summary>
        private static CreateSaleRequest StoneSale(PaymentTransaction paymentTransaction, User user, string saleTransactionId, bool enableAntiFraud, CreditCard creditCard)
        {
            return new CreateSaleRequest
            {
                Order = new Order { OrderReference = saleTransactionId },
                Buyer = new Buyer { Name = user.FullName, Email = user.Email, DocumentNumber = user.FiscalDocument },
                Options = new SaleOptions { IsAntiFraudEnabled = enableAntiFraud },
                CreditCardTransactionCollection = new List<CreditCardTransaction>
                {
                    new CreditCardTransaction { AmountInCents = paymentTransaction.ValueInCents, InstallmentCount = 1, TransactionReference = paymentTransaction.ClientOrderId, CreditCard = creditCard }
                }
            };
        }

        public static Transaction AdaptTransactionFromSaleResponse(this HttpResponse<CreateSaleResponse> response, string saleTransactionId)
        {
            // Status 'A' and the order key are set first. With no OrderResult, OrderKey stays
            // null.
            var transaction = new Transaction { SaleTransactionId = saleTransactionId, Status = 'A', OrderKey = response.Response.OrderResult?.OrderKey.ToString() };
            // Only the first card transaction result is mapped. With none, the transaction carries
            // just the three fields set above.
            var result = response.Response.CreditCardTransactionResultCollection?.FirstOrDefault();
            if (result != null)
                Adapt(result, transaction);
            return transaction;
        }

        /// <summary>
        /// A copy of the stored transaction with the capture or void result applied; Success is the
        /// operation's success (false when the gateway returned no result).
        /// </summary>
        public static Transaction AdaptTransactionFromManageResponse(this HttpResponse<ManageSaleResponse> response, Transaction transaction)
        {
            // A JSON round trip builds a separate Transaction, so the fields adapted below change
            // the copy and not the caller's object.
            var updated = JsonConvert.DeserializeObject<Transaction>(JsonConvert.SerializeObject(transaction));
            var result = response.Response?.CreditCardTransactionResultCollection?.FirstOrDefault();
            // Starts as failure, so a missing response or empty result collection reports Success
            // false. Adapt replaces this with the gateway's own Success flag.
            updated.Success = false;
            if (result != null)
                Adapt(result, updated);
            return updated;
        }

        public static Error AdaptErrorFromSaleResponse(this HttpResponse<CreateSaleResponse> response, long transactionId)
        {
            // With no error report the category is null, and the loop below runs over an empty
            // list, leaving no error items.
            var error = new Error { TransactionId = transactionId, Category = response.Response.ErrorReport?.Category };
            foreach (var item in response.Response.ErrorReport?.ErrorItemCollection ?? new List<StoneErrorItem>())
                error.ErrorItems.Add(new Repositories.Entities.ErrorItem { Description = item.Description, ErrorCode = item.ErrorCode, ErrorField = item.ErrorField, Severity = item.SeverityCode, RegistrationDate = DateTime.Now });
            return error;
        }

        public static AntiFraudAnalysis AdaptAntiFraudResult(this HttpResponse<QueryOrderResponse> response)
        {
            // Takes the first result that carries an anti-fraud analysis, skipping results without
            // one. The value is null when no result has one or the collection is absent.
            var analysis = response.Response.CreditCardTransactionResultCollection?.Select(result => result.AntiFraudAnalysisResult).FirstOrDefault(result => result != null);
            if (analysis == null)
                return null;
            // StatusId holds the analysis status's numeric enum value and StatusDescription its
            // enum name, both dated now.
            return new AntiFraudAnalysis
            {
                StatusId = (int)analysis.AntiFraudAnalysisStatus,
                StatusDescription = analysis.AntiFraudAnalysisStatus.ToString(),
                ReturnCode = analysis.ReturnCode,
                ReturnMessage = analysis.ReturnMessage,
                Score = analysis.Score,
                RegistrationDate = DateTime.Now
            };
        }

        public static void AdaptTransactionStatus(this HttpResponse<QueryOrderResponse> response, Transaction transaction)
        {
            // Only the first card transaction result is read. With none, the transaction is left
            // untouched.
            var result = response.Response.CreditCardTransactionResultCollection?.FirstOrDefault();
            if (result == null)
                return;
            // An unknown status keeps the current id, but the authorized and captured amounts
            // below are always overwritten.
            transaction.TransactionStatusId = StatusIdOf(result.CreditCardTransactionStatus.ToString()) ?? transaction.TransactionStatusId;
            transaction.AuthorizedAmmountInCents = (int)result.AuthorizedAmountInCents;
            transaction.CapturedAmmountInCents = (int)result.CapturedAmountInCents;
        }

        /// <summary>
        /// Applies a void result. The mapped status replaces the current one only when it is
        /// recognised, and the acquirer message is always replaced.
        /// </summary>
        public static void AdaptSalesCancel(this CreditCardTransactionResult result, Transaction transaction)
        {
            transaction.TransactionStatusId = StatusIdOf(result.CreditCardTransactionStatus.ToString()) ?? transaction.TransactionStatusId;
            transaction.AquirerMessage = result.AcquirerMessage;
            // The refunded amount is taken only from a successful void, so a failed one leaves the
            // earlier RefundedCents.
            if (result.Success)
                transaction.RefundedCents = (int)result.VoidedAmountInCents;
        }

        /// <summary>
        /// Copies one Stone card transaction result onto transaction. AuthorizationCode, status id
        /// and instant-buy key keep their current value when the gateway's is null or unknown. The
        /// other fields are overwritten even with null.
        /// </summary>
        private static void Adapt(CreditCardTransactionResult result, Transaction transaction)
        {
            transaction.TransactionKey = result.TransactionKey.ToString();
            transaction.TransactionReference = result.TransactionReference;
            transaction.TransactionIdentifier = result.TransactionIdentifier;
            transaction.CtfNsu = result.UniqueSequentialNumber;
            transaction.AquirerName = result.AcquirerName;
            transaction.AquirerMessage = result.AcquirerMessage;
            transaction.AquirerReturnCode = result.AcquirerReturnCode;
            transaction.AuthorizationCode = result.AuthorizationCode ?? transaction.AuthorizationCode;
            transaction.AmmountInCents = (int)result.AmountInCents;
            transaction.AuthorizedAmmountInCents = (int)result.AuthorizedAmountInCents;
            transaction.CapturedAmmountInCents = (int)result.CapturedAmountInCents;
            transaction.TransactionStatusId = StatusIdOf(result.CreditCardTransactionStatus.ToString()) ?? transaction.TransactionStatusId;
            transaction.Success = result.Success;
            // CapturedDate is set on the first answer that shows a captured amount, and later
            // answers keep that first date.
            if (result.CapturedAmountInCents > 0)
                transaction.CapturedDate = transaction.CapturedDate ?? DateTime.Now;
            // Without card data in the result, the masked number, brand and instant-buy key keep
            // their earlier values.
            if (result.CreditCard == null)
                return;
            transaction.MaskedCreditCardNumber = result.CreditCard.MaskedCreditCardNumber;
            transaction.CreditCardBrand = result.CreditCard.CreditCardBrand.ToString();
            transaction.CardIdInstantBuy = result.CreditCard.InstantBuyKey?.ToString() ?? transaction.CardIdInstantBuy;
        }

        #endregion

        #region MundiPagg

        /// <summary>
        /// MundiPagg order coded by saleTransactionId, with the anti-fraud flag as requested. The
        /// address is read field by field with no null check, so it must not be null here.
        /// </summary>
        public static CreateOrderRequest CreateMundiPaggPaymentRequest(this PaymentTransaction paymentTransaction, User user, Address address, SalesConfiguration configuration, string saleTransactionId, bool enableAntiFraud)
        {
            var request = MundiPaggOrder(paymentTransaction, user, saleTransactionId);
            request.AntifraudEnabled = enableAntiFraud;
            request.Customer.Address = new CreateAddressRequest
            {
                Street = address.Street,
                Number = address.HouseNumber.ToString(CultureInfo.InvariantCulture),
                ZipCode = address.ZipCode,
                City = address.City,
                State = address.State,
                Country = address.Country
            };
            return request;
        }

        /// <summary>
        /// An InstantBuyKey starting with "card_" is the gateway's card id; any other charge carries
        /// the card data.
        /// </summary>
        public static CreateOrderRequest CreateMundiPaggInstantPaymentRequest(this PaymentTransaction paymentTransaction, User user, SalesConfiguration configuration)
        {
            // Coded by ClientOrderId instead of a sale transaction id. The address and anti-fraud
            // flag are left unset.
            return MundiPaggOrder(paymentTransaction, user, paymentTransaction.ClientOrderId);
        }

        private static CreateOrderRequest MundiPaggOrder(PaymentTransaction paymentTransaction, User user, string code)
        {
            // Example: an InstantBuyKey of "card_x1" is sent as CardId and Card stays null. A null
            // key, or one in GUID form, gives a null cardId, and the full card data is sent
            // instead.
            var cardId = paymentTransaction.InstantBuyKey != null && paymentTransaction.InstantBuyKey.StartsWith("card_") ? paymentTransaction.InstantBuyKey : null;
            return new CreateOrderRequest
            {
                Code = code,
                Customer = new CreateCustomerRequest { Name = user.FullName, Email = user.Email, Document = user.FiscalDocument },
                Payments = new List<CreatePaymentRequest>
                {
                    new CreatePaymentRequest
                    {
                        // A single credit-card payment of the whole ValueInCents in one
                        // installment.
                        PaymentMethod = "credit_card",
                        Amount = paymentTransaction.ValueInCents,
                        CreditCard = new CreateCreditCardPaymentRequest
                        {
                            Installments = 1,
                            CardId = cardId,
                            Card = cardId != null ? null : new CreateCardRequest
                            {
                                Number = paymentTransaction.CardNumber.ToString(CultureInfo.InvariantCulture),
                                HolderName = paymentTransaction.HolderName,
                                ExpMonth = paymentTransaction.ValidThru.Month,
                                ExpYear = paymentTransaction.ValidThru.Year,
                                Cvv = paymentTransaction.SecurityCode,
                                Brand = paymentTransaction.CreditCardBrand
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The order's first charge gives the transaction; a pending Safetypay charge is a success
        /// whose payment URL goes to InitPoint.
        /// </summary>
        public static Transaction AdaptTransactionFromSaleResponse(this GetOrderResponse order, string saleTransactionId)
        {
            // First() throws when the order has no charges. A charge without a last transaction is
            // read through an empty response, so the acquirer fields come out null or default.
            var charge = order.Charges.First();
            var last = charge.LastTransaction ?? new GetTransactionResponse();
            // An unknown charge status gives status id 0. A "paid" charge counts as fully captured
            // and dated now. Example: status "paid" with Amount 1500 gives TransactionStatusId 6
            // and CapturedAmmountInCents 1500, while "pending" gives 4 and no captured amount.
            var transaction = new Transaction
            {
                SaleTransactionId = saleTransactionId,
                Status = 'A',
                OrderKey = order.Id,
                TransactionKey = charge.Id,
                TransactionAquirerKey = last.Id,
                Success = last.Success,
                TransactionStatusId = StatusIdOf(charge.Status) ?? 0,
                AmmountInCents = charge.Amount,
                CapturedAmmountInCents = charge.Status == "paid" ? charge.Amount : (int?)null,
                CapturedDate = charge.Status == "paid" ? DateTime.Now : (DateTime?)null,
                AquirerName = last.AcquirerName,
                AquirerMessage = last.AcquirerMessage,
                AquirerReturnCode = last.AcquirerReturnCode,
                AuthorizationCode = last.AcquirerAuthCode,
                CtfNsu = last.AcquirerNsu,
                PaymentMethodName = charge.PaymentMethod,
                InitPoint = last.Url
            };
            if (last.Card != null)
            {
                // Example: first six digits 123456 and last four 7890 give 123456******7890.
                transaction.MaskedCreditCardNumber = last.Card.FirstSixDigits + "******" + last.Card.LastFourDigits;
                transaction.CreditCardBrand = last.Card.Brand;
                transaction.CardIdInstantBuy = last.Card.Id;
            }
            return transaction;
        }

        /// <summary>
        /// Unlike the sale adapter, this accepts an order with no charges; the status and message
        /// then stay unchanged. It changes and returns the same transaction object.
        /// </summary>
        public static Transaction AdaptTransactionFromCancelSaleResponse(this GetOrderResponse order, Transaction transaction)
        {
            var charge = order.Charges.FirstOrDefault();
            transaction.TransactionStatusId = StatusIdOf(charge?.Status) ?? transaction.TransactionStatusId;
            transaction.AquirerMessage = charge?.LastTransaction?.AcquirerMessage ?? transaction.AquirerMessage;
            return transaction;
        }

        #endregion

        /// <summary>
        /// Cancellation answered with a status id (Cielo) and its message.
        /// </summary>
        public static Transaction AdaptTransactionFromCancelSaleResponse(this int status, string message, Transaction transaction)
        {
            // The status id is stored as given, without going through StatusIdOf.
            transaction.TransactionStatusId = status;
            transaction.AquirerMessage = message;
            return transaction;
        }

        /// <summary>
        /// Applies a gateway status notification: the card transaction's status (else the order's)
        /// and its amounts.
        /// </summary>
        public static void AdaptTransactionFromNotification(this TransactionNotification notification, Transaction transaction)
        {
            var card = notification.CreditCardTransaction;
            // The card transaction's status is preferred over the order's, and an unknown one
            // keeps the current id. The total amount is replaced on every notification.
            transaction.TransactionStatusId = StatusIdOf(card != null ? card.CreditCardTransactionStatus : notification.OrderStatus) ?? transaction.TransactionStatusId;
            transaction.AmmountInCents = notification.AmountInCents;
            // A notification with no card transaction updates only the status and the total
            // amount.
            if (card == null)
                return;
            transaction.AuthorizedAmmountInCents = card.AuthorizedAmountInCents;
            transaction.CapturedAmmountInCents = card.CapturedAmountInCents;
            transaction.AuthorizationCode = card.AuthorizationCode ?? transaction.AuthorizationCode;
            // The capture date is the gateway's status-change time, not now, and each notification
            // with a captured amount replaces it.
            if (card.CapturedAmountInCents > 0)
                transaction.CapturedDate = card.StatusChangedDate;
        }

        /// <summary>
        /// Stored status id of a gateway status (Stone's transaction statuses, MundiPagg's charge
        /// statuses); null when unknown.
        /// </summary>
        private static int? StatusIdOf(string status)
        {
            // A null status becomes empty, and the text is lowercased with the invariant culture,
            // so matching ignores case. Example: "AuthorizedPendingCapture" gives 1, "Paid" gives
            // 6 and "Failed" gives 3.
            switch ((status ?? string.Empty).ToLowerInvariant())
            {
                case "authorizedpendingcapture":
                    return (int)TransactionStatus.Authorized;
                case "captured":
                // Stone's captured and MundiPagg's paid both count as confirmed (6).
                case "paid":
                    return (int)TransactionStatus.PaymentConfirmed;
                case "notauthorized":
                case "failed":
                    return (int)TransactionStatus.Denied;
                case "voided":
                // Stone's voided and MundiPagg's canceled both give 8.
                case "canceled":
                    return (int)TransactionStatus.Canceled;
                case "refunded":
                    return (int)TransactionStatus.Refunded;
                case "chargedback":
                    return (int)TransactionStatus.Chargeback;
                case "pending":
                    return (int)TransactionStatus.Pending;
                // Null lets callers use ?? to keep the status id they already have.
                default:
                    return null;
            }
        }
    }
}
