/*
 * Implements the payment service against the MundiPagg order API and the local payment store.
 * Gateway calls take the merchant key from the sale client's configuration to build a
 * MundiAPIClient. GetPayment uses it to check that a stored order still exists remotely.
 * CancelTran cancels each paid charge, re-reads the order and writes the adapted result back.
 * Notification handlers find a transaction by order key and save either the whole adapted record
 * or only its status. Instant-buy inclusion resolves the user, the stored card data and, for
 * non-card keys, the address and decrypted card fields, then hands the assembled request to a
 * seven-argument Include overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using log4net;
using MundiAPI.PCL;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using MundiAPI.PCL.Models;
using Newtonsoft.Json;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Services.Properties;

namespace Norvorio.Payment.Services
{
    public partial class MundiPaggService : IPaymentService
    {
        /// <summary>
        /// Injected once through the constructor and shared by every method; being readonly, none
        /// is replaced afterwards.
        /// </summary>
        private readonly IPaymentRepository _paymentRepository;
        private readonly IPaymentInformationRepository _paymentInformationRepository;
        private readonly IUserRepository _userRepository;
        private readonly IAddressRepository _addressRepository;
        private readonly ISaleConfigurationRepository _configurationRepository;
        private readonly ISaleClientRepository _saleClientRepository;

        public MundiPaggService(
            IPaymentRepository paymentRepository,
            IPaymentInformationRepository paymentInformationRepository,
            IUserRepository userRepository,
            IAddressRepository addressRepository,
            ISaleConfigurationRepository configurationRepository,
            ISaleClientRepository saleClientRepository)
        {
            _paymentRepository = paymentRepository;
            _paymentInformationRepository = paymentInformationRepository;
            _userRepository = userRepository;
            _addressRepository = addressRepository;
            _configurationRepository = configurationRepository;
            _saleClientRepository = saleClientRepository;
        }

        public void setLog(ILog log)
        {

        }

        /// <summary>
        /// Loads the one stored transaction matching the filters. When that transaction succeeded
        /// and requestToAquirer is true, it also confirms the order exists at MundiPagg. The stored
        /// record, not the gateway's response, is returned; unsuccessful transactions are returned
        /// without any remote call.
        /// </summary>
        public Transaction GetPayment(string salesClientId,
            string userExternalId = null,
            string saleTransactionId = null,
            string clientNsu = null,
            string cardIdinstantbuy = null,
            bool requestToAquirer = true)
        {

            // The configuration is read even when no gateway call follows; its MerchantKey is used
            // only inside the requestToAquirer branch.
            var configuration = _configurationRepository.GetConfiguration(salesClientId);

            // SingleOrDefault yields null on no match, which raises NoDataFoundException below,
            // and throws if the filters match more than one transaction.
            var payment = _paymentRepository
                .GetPayments(userExternalId, saleTransactionId, clientNsu, cardIdinstantbuy, salesClientId)
                    .SingleOrDefault();

            if (payment == null)
            {
                throw new NoDataFoundException("Nenhuma transação foi encontrada.");
            }

            if (!payment.Success)
            {
                return payment;
            }

            if (requestToAquirer)
            {
                var mundiAPIclient = new MundiAPIClient(configuration.MerchantKey, string.Empty);
                // Forces TLS 1.2 before the first request on this client; the setting is
                // process-wide, so it also governs other HTTP connections the process opens
                // afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var transactionInformation = mundiAPIclient.Orders.GetOrder(payment.OrderKey);
                // An order without an id counts as not found remotely, so a stored success whose
                // order is missing at the gateway ends in an exception instead of being returned.
                if (transactionInformation.Id == null)
                {
                    throw new Exception("Transação não encontrada na MundiPagg");
                }
            }

            return payment;
        }

        /// <summary>
        /// Builds a PaymentTransaction for a user known only by an instant-buy key. It first finds
        /// the user and the stored payment information for that key. It then assembles the card
        /// fields and amount, passes the request on with true as the last argument and returns that
        /// same request object.
        /// </summary>
        public PaymentTransaction Include(string salesClientId, string instantBuyKey, string clientSerialNumber, int valueInCents, ILogService logService = null,User user = null)
        {
            if (logService != null)
            {
                logService.AddToBatch(Log.CreateDebugLog($"Iniciando inclusão de pagamento para o usuário através da chave instantanea {instantBuyKey} requisitado pelo cliente {salesClientId}", "", Layers.ML));
            }
            var configuration = _configurationRepository.GetConfiguration(salesClientId);
            // FirstOrDefault takes the first user sharing the key, so duplicate users do not fail
            // here, unlike the SingleOrDefault lookups elsewhere in this class.
            var physicalUser = _userRepository.GetUsers(instantBuyKey: instantBuyKey).FirstOrDefault();

            if (physicalUser == null)
            {
                throw new NoDataFoundException("Nenhum usuário encontrado com a Instant Buy Key " + instantBuyKey);
            }

            Address address = null;
            PaymentInfomation payment = null;
            long cardNumber = 0;
            string securityCode = string.Empty;

            
            // Scoped by the resolved user's external id as well as by the key.
            payment = _paymentInformationRepository.GetPaymentInfomations(physicalUser.ExternalId, instantBuyKey).FirstOrDefault();

            if (payment == null)
            {
                throw new NoDataFoundException("Nenhuma informação de pagamento encontrado com a Instant Buy Key " + instantBuyKey);
            }


            // Keys with the "card_" prefix skip this block, leaving a null address, card number 0
            // and an empty security code. The prefix test is case-sensitive, so "Card_1" still
            // needs a stored address and encrypted card data.
            if (!instantBuyKey.StartsWith("card_"))
            {
                address = _addressRepository.GetAddresses(physicalUser.ExternalId, instantBuyKey: instantBuyKey).FirstOrDefault();

                if (address == null)
                {
                    throw new NoDataFoundException("Nenhum endereço encontrado com a Instant Buy Key " + instantBuyKey);
                }

                // Both values are decrypted with the hex-decoded EncryptKey and the CycleNumbers
                // stored alongside them; Convert.ToInt64 throws if the decrypted card number is
                // not an integer that fits in a long.
                cardNumber = Convert.ToInt64(payment.CreditCardEncrypted.DecryptInformation(payment.EncryptKey.HexToByte(), payment.CycleNumbers));
                securityCode = payment.SecurityCodeEncrypted.DecryptInformation(payment.EncryptKey.HexToByte(), payment.CycleNumbers);
            }

            var transactionRequest = new PaymentTransaction
            {
                CardNumber = cardNumber,
                ClientOrderId = clientSerialNumber,
                CreditCardBrand = payment.CreditCardBrand,
                HolderName = payment.HolderName,
                SecurityCode = securityCode,
                ValidThru = payment.ValidThru,
                ValueInCents = valueInCents,
                InstantBuyKey = instantBuyKey
            };

            // True as the last argument here, whereas the six-parameter public overload below
            // passes false in the same position.
            Include(salesClientId, physicalUser, address, payment, transactionRequest, logService, true);

            return transactionRequest;
        }

        /// <summary>
        /// Entry point for callers that already hold the user, address and payment information; it
        /// reaches the same seven-argument overload as instant-buy inclusion.
        /// </summary>
        public void Include(string salesClientId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null)
        {
            Include(salesClientId, user, address, paymentInfo, paymentTransaction, logService, false);
        }

        public void Include(string userExternalId, string salesClientId, PaymentTransaction paymentTransaction, ILogService logService = null)
        {
            throw new NotImplementedException("This type was not implemented.");
        }

        /// <summary>
        /// Resolves the user and an address by external id and builds the full order request from
        /// them. Missing data raises NoDataFoundException with the matching message. More than one
        /// user makes Single throw, while several addresses are accepted and the first is used.
        /// </summary>
        private CreateOrderRequest GetFromUserInformation(string userExternalId,
            PaymentTransaction paymentTransaction,
            SalesConfiguration configuration,
            string saleTransactionId,
            bool enableAntiFraud)
        {
            var userInformation = _userRepository.GetUsers(userExternalId).ToList();

            if (!userInformation.Any())
            {
                throw new NoDataFoundException(ErrorMessages.UserNotFound);
            }

            var user = userInformation.Single();

            var userAddress = _addressRepository.GetAddresses(userExternalId).ToList();

            if (!userAddress.Any())
            {
                throw new NoDataFoundException(ErrorMessages.AddressNotFound);
            }

            var address = userAddress.First();

            return GetFromUserInformation(user, address, paymentTransaction, configuration, saleTransactionId, enableAntiFraud);
        }

        /// <summary>
        /// Chooses the request builder. With instantBuy false, the default and the value the lookup
        /// overload above always leaves, the request carries the address, sale transaction id and
        /// anti-fraud flag; with true, only the user and configuration are used.
        /// </summary>
        private static CreateOrderRequest GetFromUserInformation(User user,
            Address userAddress,
            PaymentTransaction paymentTransaction,
            SalesConfiguration configuration,
            string saleTransactionId,
            bool enableAntFraud,
            bool instantBuy = false)
        {
            return
                !instantBuy ?
                    paymentTransaction.CreateMundiPaggPaymentRequest(user, userAddress, configuration, saleTransactionId, enableAntFraud) :
                    paymentTransaction.CreateMundiPaggInstantPaymentRequest(user, configuration);
        }

        /// <summary>
        /// Applies a gateway notification to the stored transaction with the same order key and
        /// saves the whole record through UpdateTransaction. Any() runs before SingleOrDefault so
        /// that no match is reported as NoDataFoundException, while several matches make
        /// SingleOrDefault throw.
        /// </summary>
        public void Update(TransactionNotification notification, ILogService logService = null)
        {
            var transactions = _paymentRepository.GetPaymentByTransactionInformation(notification.OrderKey);
            if (!transactions.Any())
            {
                throw new NoDataFoundException(ErrorMessages.NoTransactionFoundFromNotification);
            }

            var transaction = transactions.SingleOrDefault();
            if (transaction == null)
            {
                throw new StoneTransactionException(HttpStatusCode.NotFound, "NotFound", "Transação com a chave " + notification.OrderKey + " não foi encontrado.");
            }

            if (logService != null)
            {
                // The transaction is serialized as loaded, before the notification is applied to
                // it.
                logService.AddToBatch(Log.CreateDebugLog("Informações da notificação adaptadas para transação", JsonConvert.SerializeObject(transaction), Layers.PL));
            }

            // Atualizando transação
            PaymentTransactionExtension.AdaptTransactionFromNotification(notification, transaction);

            // The instance passed to AdaptTransactionFromNotification above is the one persisted
            // here.
            _paymentRepository.UpdateTransaction(transaction);

            if (logService != null)
            {
                logService.AddToBatch(Log.CreateDebugLog("Atualização realizada com sucesso", string.Empty, Layers.PL));
            }
        }

        /// <summary>
        /// Like Update, but copies only the order status, the derived success flag and the capture
        /// date from the notification, and saves them through UpdateStatus instead of
        /// UpdateTransaction.
        /// </summary>
        public void UpdateStatus(TransactionNotification notification, ILogService logService = null)
        {
            var transactions = _paymentRepository.GetPaymentByTransactionInformation(notification.OrderKey);
            if (!transactions.Any())
            {
                throw new NoDataFoundException(ErrorMessages.NoTransactionFoundFromNotification);
            }

            var transaction = transactions.SingleOrDefault();
            if (transaction == null)
            {
                throw new StoneTransactionException(HttpStatusCode.NotFound, "NotFound", "Transação com a chave " + notification.OrderKey + " não foi encontrado.");
            }


            // The notification's OrderStatus becomes a 16-bit status id, which the next line
            // compares with three TransactionStatus values. For example, a status equal to
            // TransactionStatus.Aborted gives Success false, and any value outside those three
            // gives true.
            transaction.TransactionStatusId = Convert.ToInt16(notification.OrderStatus);
            // A denied, cancelled or aborted status marks the transaction failed; any other marks
            // it successful.
            transaction.Success = transaction.TransactionStatusId != (int)TransactionStatus.Denied && transaction.TransactionStatusId != (int)TransactionStatus.Canceled && transaction.TransactionStatusId != (int)TransactionStatus.Aborted;
            // The notification must carry a CreditCardTransaction; its StatusChangedDate becomes
            // the capture date whatever the new status is, denial included.
            transaction.CapturedDate = notification.CreditCardTransaction.StatusChangedDate;

            if (logService != null)
            {
                logService.AddToBatch(Log.CreateDebugLog("Informações da notificação adaptadas para transação", JsonConvert.SerializeObject(transaction), Layers.PL));
            }


            _paymentRepository.UpdateStatus(transaction);

            if (logService != null)
            {
                logService.AddToBatch(Log.CreateDebugLog("Atualização realizada com sucesso", string.Empty, Layers.PL));
            }
        }

        /// <summary>
        /// Cancels every paid charge of the stored order at MundiPagg, re-reads the order, writes
        /// the adapted result and re-reads the stored transaction. It returns that transaction only
        /// when it ended Canceled and no charge was left uncancelled; otherwise it returns null.
        /// For example, an order with one PAID and one pending charge has the paid one cancelled
        /// and the refreshed state saved, yet returns null because the pending charge set
        /// erroOnCancel.
        /// </summary>
        public Transaction CancelTran(string salesClientId, string userExternalId, string saleTransactionId, ILogService logService = null)
        {
            var configuration = _configurationRepository.GetConfiguration(salesClientId);

            // Only the user and sale transaction id filter this lookup; the sale client serves
            // only to pick the merchant key.
            var paymentTran = _paymentRepository
                .GetPayments(userExternalId, saleTransactionId, null, null, null)
                .SingleOrDefault();

            if (paymentTran == null)
            {
                throw new NoDataFoundException("Nenhuma transação foi encontrada.");
            }

            if (logService != null)
            {
                logService.AddToBatch(Log.CreateInformationLog("Iniciando cancelamento do pedido: " + paymentTran.OrderKey, paymentTran.OrderKey, Layers.PL));
            }

            var mundiAPIclient = new MundiAPIClient(configuration.MerchantKey, string.Empty);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var transactionInformation = mundiAPIclient.Orders.GetOrder(paymentTran.OrderKey);
            // A null order stops the cancellation before any charge is touched.
            if (transactionInformation == null)
            {
                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateInformationLog("Pedido não encontrado na mundipagg: " + paymentTran.OrderKey, paymentTran.OrderKey, Layers.PL));
                }
                throw new NoDataFoundException("Pedido: " + paymentTran.OrderKey + " não foi encontrada na Mundipagg.");
            }

            var chargeId = string.Empty;
            // Set when a charge is left uncancelled; a charge that is not PAID only sets it and
            // the loop goes on, so the result is still saved but null is returned.
            var erroOnCancel = false;
            var responseCancelation = new GetCreditCardTransactionResponse();
            foreach (GetChargeResponse Charge in transactionInformation.Charges)
            {
                chargeId = Charge.Id;
                // The status is compared upper-cased, so "paid" or "Paid" also qualify; only such
                // charges go to CancelCharge.
                if (Charge.Status.ToUpper() == "PAID")
                {
                    responseCancelation = mundiAPIclient.Charges.CancelCharge(chargeId, null);

                    // A refused cancellation throws out of the loop. This throw is outside the try
                    // below, so the order is not re-read and nothing is written locally, even if
                    // earlier charges were already cancelled.
                    if (!responseCancelation.LastTransaction.Success)
                    {
                        erroOnCancel = true;

                        if (logService != null)
                        {
                            logService.AddToBatch(Log.CreateInformationLog("Falha no cancelamento da Order: " + paymentTran.OrderKey + " Cobrança: " + chargeId, JsonConvert.SerializeObject(responseCancelation), Layers.PL));
                        }

                        throw new NoDataFoundException("Falha no cancelamento.");
                    }
                }
                else
                {
                    erroOnCancel = true;
                    if (logService != null)
                    {
                        logService.AddToBatch(Log.CreateInformationLog("Não foi possível realizar o cancelamento da order: " + paymentTran.OrderKey + ", status do atual esta como " + Charge.Status, JsonConvert.SerializeObject(Charge), Layers.PL));
                    }
                }
            }

            // Fetched again so the saved record reflects the charges' state after the
            // cancellations above.
            var orderResponse = mundiAPIclient.Orders.GetOrder(paymentTran.OrderKey);
            if (orderResponse == null)
            {
                throw new Exception("Transação não encontrada na MundiPagg");
            }
            try
            {
                var transactionToUpdate = PaymentTransactionExtension.AdaptTransactionFromCancelSaleResponse(orderResponse, paymentTran);

                _paymentRepository.UpdateTransaction(transactionToUpdate);

                // Re-read from the repository so the check below sees what was stored, not the
                // adapted object held in memory.
                paymentTran = _paymentRepository
               .GetPayments(userExternalId, saleTransactionId, null, null, null)
               .SingleOrDefault();

                if (paymentTran.TransactionStatusId == (int)TransactionStatus.Canceled && !erroOnCancel)
                {
                    if (logService != null)
                    {
                        logService.AddToBatch(Log.CreateInformationLog("Cancelamento da order: " + paymentTran.OrderKey + " Realizada com sucesso.", JsonConvert.SerializeObject(orderResponse), Layers.PL));
                    }
                    return paymentTran;
                }
            }
            catch (Exception ex)
            {
                // Failures while adapting, saving or re-reading are logged with the refreshed
                // order, then rethrown unchanged.
                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateInformationLog("Erro no cancelamento da order: " + paymentTran.OrderKey + " Erro: " + ex.Message, JsonConvert.SerializeObject(orderResponse), Layers.PL));
                }
                throw;
            }

            // Reached when the stored status is not Canceled or a charge was skipped; either way
            // the updated record is already saved.
            return null;
        }

        public string GetUserByClientNsu(string saleClientId, string clientNsu)
        {
            return _paymentRepository.GetUSerIdByClientNsu(saleClientId, clientNsu);
        }

        /// <summary>
        /// Paged admin query passed straight to the repository, which also sets totalCount.
        /// </summary>
        public IEnumerable<CompleteTransaction> GetAdminPayments(
            DateTime startDate, DateTime endDate,
            string commaDelimitedSelectedOperations,
            string commaDelimitedSelectedTransactionStatus,
            string commaDelimitedSelectedOrderStatus,
            int pageSize, int pageNumber, out int totalCount,
            string saleTransactionId = null, string userExternalId = null, string saleClientKey = null)
        {
            return _paymentRepository.GetAdminPayments(startDate, endDate,
                    commaDelimitedSelectedOperations,
                    commaDelimitedSelectedTransactionStatus,
                    commaDelimitedSelectedOrderStatus,
                    pageSize, pageNumber, out totalCount,
                    saleTransactionId, userExternalId, saleClientKey);
        }

        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate,
            DateTime endDate,
            string commaDelimitedSelectedOperations = null,
            string commaDelimitedSelectedTransactionStatus = null,
            string commaDelimitedSelectedOrderStatus = null,
            string saleTransactionId = null,
            string userExternalId = null,
            string saleClientKey = null)
        {
            // Page 1 with a page size of int.MaxValue returns every matching row in one page; the
            // count from the out parameter is discarded.
            var totalCount = -1;
            return GetAdminPayments(startDate,
                    endDate,
                    commaDelimitedSelectedOperations,
                    commaDelimitedSelectedTransactionStatus,
                    commaDelimitedSelectedOrderStatus,
                    int.MaxValue, 1, out totalCount,
                    saleTransactionId, userExternalId, saleClientKey);
        }

        public IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId)
        {
            return _paymentRepository.GetPaymentHistories(saleTransactionId);
        }

        /// <summary>
        /// Leaves the sale transaction id null and supplies the sale client and client order id,
        /// unlike the single-id overload below.
        /// </summary>
        public Error GetTransactionError(string saleClientId, string clientOrderId)
        {
            return _paymentRepository.GetTransactionError(null, saleClientId, clientOrderId);
        }

        public Error GetTransactionError(string saleTransactionId)
        {
            return _paymentRepository.GetTransactionError(saleTransactionId);
        }

        public IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId)
        {
            return _paymentRepository.GetTransactionAnalyses(saleTransactionId);
        }

        /// <summary>
        /// Captures a stored transaction through the gateway client's Manage operation and saves
        /// the adapted result. Only a transaction whose Status is 'A' goes ahead; any other status
        /// throws before the gateway is contacted. MerchantKey and OrderKey must be GUID strings,
        /// or Guid.Parse throws FormatException.
        /// </summary>
        public void CaptureTransaction(string saleTransactionId)
        {
            var transaction = _paymentRepository.GetPayment(saleTransactionId);
            if (transaction.Status != 'A')
            {
                throw new Exception();
            }

            var client = new GatewayApiClient.GatewayServiceClient(Guid.Parse(transaction.MerchantKey), new Uri("https://transaction.stone.com.br"));
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var capturedTransaction = client.Sale.Manage(GatewayApiClient.EnumTypes.ManageOperationEnum.Capture, Guid.Parse(transaction.OrderKey));
            var transactionToUpdate = PaymentTransactionExtension.AdaptTransactionFromManageResponse(capturedTransaction, transaction);

            // These local keys are copied from the stored transaction onto the adapted record, so
            // it is saved against the same user, payment information, order and client.
            transactionToUpdate.UserId = transaction.UserId;
            transactionToUpdate.PaymentInfoId = transaction.PaymentInfoId;
            transactionToUpdate.ClientOrderId = transaction.ClientOrderId;
            transactionToUpdate.SaleClientId = transaction.SaleClientId;

            // On a failed capture the amount is reset to the stored value; on success the adapted
            // record's amount is kept.
            if (!transactionToUpdate.Success)
            {
                transactionToUpdate.AmmountInCents = transaction.AmmountInCents;
            }

            _paymentRepository.UpdateTransaction(transactionToUpdate);
        }

        public void UpdatePaymentInformation(PaymentInfomation paymentInformation)
        {
            _paymentInformationRepository.Update(paymentInformation);
        }

        void IPaymentService.Cancel(string salesClientId, string userExternalId, string saleTransactionId, long pApcId, ILogService logService)
        {
            throw new NotImplementedException();
        }

        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, ILogService logService = null)
        {
            throw new NotImplementedException();
        }

        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, string cavv, string xid, int eci, ILogService logService = null)
        {
            throw new NotImplementedException();
        }

        public CancelTransaction Cancel(string salesClientId, string orderKey, ILogService logService = null)
        {
            throw new NotImplementedException();
        }

        public GetToken3DS GetToken(string clientSaleId, string tokenModel)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Lists the user's transactions for a sale client, optionally narrowed to one instant-buy
        /// card, with no sale transaction id or client NSU filter.
        /// </summary>
        public IEnumerable<Transaction> GetPayments(string salesClientId, string userExternalId, string cardIdinstantbuy = null)
        {
            return _paymentRepository.GetPayments(userExternalId, null, null, cardIdinstantbuy, salesClientId);
        }

        public Transaction Include(PaymentTransaction paymentTransaction, string terminalId, string clientSaleId, ILogService logService = null)
        {
            throw new NotImplementedException();
        }

        public string GetPaymentConfirmationFromMP(string transactionId)
        {
            throw new NotImplementedException();
        }

        public Transaction GetPayment(string transactionId)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePaymentStatusFromNotification(string pTransaction, bool pIsPaid)
        {
            throw new NotImplementedException();
        }

        public bool GetPaymentConfirmationFromMP(string transactionId, string saleClientId)
        {
            throw new NotImplementedException();
        }

        public Transaction Include(PaymentTransaction transactionRequest, string saleClientId, ILogService logService)
        {
            throw new NotImplementedException();
        }

        public Transaction Register(PaymentTransaction transactionRequest, string saleClientId, ILogService logService)
        {
            throw new NotImplementedException();
        }

        public Transaction GetLinkAndQR(PaymentTransaction transactionRequest, string saleClientId, ILogService logService)
        {
            throw new NotImplementedException();
        }

        public bool GetStatus(string transactionId, string saleClientId)
        {
            throw new NotImplementedException();
        }

        Transaction IPaymentService.GetStatus(string transactionId, string saleClientId)
        {
            throw new NotImplementedException();
        }

        public bool CancelPaymentById(string transactionId, string saleClientId, long appLogId)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePaymentStatusFromNotificationRef(string pTransaction, bool pIsPaid)
        {
            throw new NotImplementedException();
        }

        public string GetPayment(string id, ILogService _logService = null)
        {
            throw new NotImplementedException();
        }

        public bool ClientNotify(string transactions, ILogService _logService)
        {
            throw new NotImplementedException();
        }

        public string GetPayment(string id, ILogService _logService, string saleClientId)
        {
            throw new NotImplementedException();
        }

        public bool ClientNotify(string transactions, ILogService _logService, string saleClientId)
        {
            throw new NotImplementedException();
        }
        public object ValidateCard(PaymentTransaction cardInfo, string saleClientId)
        {
            throw new NotImplementedException();

        }

        IEnumerable<Transaction> IPaymentService.GenerateTransactionReport(string InitDate, string EndDate, string saleClientId)
        {
            throw new NotImplementedException();
        }

        string IPaymentService.GetPaymentConfirmationFromMP(string transactionId, string saleClientId)
        {
            throw new NotImplementedException();
        }

        public Transaction RetryCapture(string RequestId)
        {
            throw new NotImplementedException();
        }

        public Array GetNotCapturedTransaction()
        {
            throw new NotImplementedException();
        }
        public object RetryCapture(Array RequestIds, string saleClientId)
        {
            throw new NotImplementedException();
        }

    }
}
