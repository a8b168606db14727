/*
 * Registers card and Safetypay orders with MundiPagg. Include and IncludeSafetypay each resolve
 * the sale configuration, refuse a ClientOrderId already stored for that sale client, make a GUID
 * as the order code, build a CreateOrderRequest and hand it to CreateOrder. CreateOrder sends the
 * order, logs the gateway's answer, adapts it into a Transaction, stores it and, on failure, an
 * error record. The outcome goes back to the caller by writing Succeeded and TransactionId into
 * the transaction object it passed in.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MundiAPI.PCL;
using MundiAPI.PCL.Models;
using Newtonsoft.Json;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Extensions;

namespace Norvorio.Payment.Services
{
    public partial class MundiPaggService
    {
        /// <summary>
        /// Creates the card order at the gateway and stores its transaction, and an error when the
        /// charge failed. A refused card returns normally with Succeeded false.
        /// </summary>
        private void Include(string salesClientId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService, bool instantBuy)
        {
            var configuration = _configurationRepository.GetConfiguration(salesClientId);
            var saleClient = _saleClientRepository.Get(configuration.SaleClientId);

            // Checked before any gateway call, so a repeated ClientOrderId for the same sale
            // client throws without creating a second order; the check uses the stored
            // SaleClientId while the exception reports the key as passed.
            if (_paymentRepository.TransactionExists(paymentTransaction.ClientOrderId, configuration.SaleClientId))
                throw new TransactionAlreadyExistsException(paymentTransaction.ClientOrderId, salesClientId, "Transação já cadastrada pelo cliente.");

            // Made before the request is built because GetFromUserInformation and CreateOrder both
            // receive it.
            var saleTransactionId = Guid.NewGuid().ToString();
            // Anti-fraud follows the sale client's EnableAntiFraud flag, read from the record
            // fetched above.
            var request = GetFromUserInformation(user, address, paymentTransaction, configuration, saleTransactionId, saleClient.EnableAntiFraud, instantBuy);
            var transaction = CreateOrder(configuration, request, saleTransactionId, paymentTransaction.ClientOrderId, paymentTransaction.ValueInCents, paymentInfo.UserId, paymentInfo.Id, logService);

            // These two writes are the method's only output; the caller reads the result from its
            // own paymentTransaction.
            paymentTransaction.Succeeded = transaction.Success;
            paymentTransaction.TransactionId = transaction.SaleTransactionId;
        }

        /// <summary>
        /// Creates a Safetypay order, which stays pending until the buyer pays at the URL the
        /// transaction carries in InitPoint (no procedure stores it).
        /// </summary>
        public void IncludeSafetypay(string clientSaleId, User user, Address address, SafetypayTransaction paymentTransaction, ILogService logService = null)
        {
            var configuration = _configurationRepository.GetConfiguration(clientSaleId);

            if (_paymentRepository.TransactionExists(paymentTransaction.ClientOrderId, configuration.SaleClientId))
                throw new TransactionAlreadyExistsException(paymentTransaction.ClientOrderId, clientSaleId, "Transação já cadastrada pelo cliente.");

            var saleTransactionId = Guid.NewGuid().ToString();
            var request = new CreateOrderRequest
            {
                Code = saleTransactionId,
                Customer = new CreateCustomerRequest { Name = user.FullName, Email = user.Email, Document = user.FiscalDocument },
                Payments = new List<CreatePaymentRequest> { new CreatePaymentRequest { PaymentMethod = "safetypay", Amount = paymentTransaction.ValueInCents } }
            };
            // No stored card information exists for Safetypay, so paymentInfoId is null and the
            // user's Id is passed as UserId.
            var transaction = CreateOrder(configuration, request, saleTransactionId, paymentTransaction.ClientOrderId, paymentTransaction.ValueInCents, user.Id, null, logService);

            paymentTransaction.Succeeded = transaction.Success;
            paymentTransaction.TransactionId = transaction.SaleTransactionId;
        }

        private Transaction CreateOrder(SalesConfiguration configuration, CreateOrderRequest request, string saleTransactionId, string clientOrderId, int valueInCents, long userId, long? paymentInfoId, ILogService logService)
        {
            var mundiAPIclient = new MundiAPIClient(configuration.MerchantKey, string.Empty);
            // Sets TLS 1.2 for the whole process through the static ServicePointManager, before
            // the order request is sent.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var order = mundiAPIclient.Orders.CreateOrder(request);

            // logService is optional; without one the gateway answer is not logged.
            if (logService != null)
            {
                logService.AddToBatch(Log.CreateDebugLog("Pedido criado na MundiPagg: " + order.Id, JsonConvert.SerializeObject(order), Layers.PL));
            }

            var transaction = order.AdaptTransactionFromSaleResponse(saleTransactionId);
            transaction.UserId = userId;
            transaction.PaymentInfoId = paymentInfoId;
            transaction.ClientOrderId = clientOrderId;
            transaction.SaleClientId = configuration.SaleClientId;
            transaction.MerchantKey = configuration.MerchantKey;
            // Only a failed transaction is given the requested amount; a successful one keeps what
            // the adapter set.
            if (!transaction.Success)
            {
                transaction.AmmountInCents = valueInCents;
            }

            // Stored before the error record, which reads its TransactionId from transaction.Id.
            _paymentRepository.RegisterTransaction(transaction);

            if (!transaction.Success)
            {
                // The failure is filed under the credit_card field with the acquirer's message as
                // its description.
                _paymentRepository.RegisterTransactionError(new Error { TransactionId = transaction.Id, Category = "MundiPagg", ErrorItems = { new ErrorItem { Description = transaction.AquirerMessage, ErrorField = "credit_card", Severity = "Error", RegistrationDate = DateTime.Now } } });
            }

            return transaction;
        }
    }
}
