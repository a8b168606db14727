/*
 * Runs card payments between the application's repositories and a payment gateway reached through
 * GatewayServiceClient. Each gateway call follows the same path: read the sale client's
 * configuration for its merchant key and acquirer URL, switch ServicePointManager to TLS 1.2,
 * build a client, call the gateway, adapt the response into a stored Transaction and persist it.
 * Inclusion creates a sale, registers it, captures it when authorized, and voids the order if
 * anything throws after the gateway answered Created. Queries pass straight to the payment
 * repository, and many interface members throw NotSupportedException. Request and response bodies
 * go to an optional batch log service and, on some paths, to RestLogs; most request bodies are
 * masked unless the logVerbose app setting is "1".
 */
using GatewayApiClient;
using GatewayApiClient.DataContracts;
using GatewayApiClient.EnumTypes;
using GatewayApiClient.Utility;
using Newtonsoft.Json;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.Services.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Principal;
using log4net;

namespace Norvorio.Payment.Services
{
    /// <summary>
    /// Keeps no per-call state in fields, only injected repositories and a logger. Each public
    /// method reads configuration afresh, so one instance can serve several sale clients.
    /// </summary>
    public class PaymentService : IPaymentService
    {
        #region Properties

        /// <summary>
        /// Holds stored transactions, their errors and anti-fraud analyses; nearly every method
        /// reads or writes through it.
        /// </summary>
        private readonly IPaymentRepository _paymentRepository;

        /// <summary>
        /// Payment information (card data records) looked up by user external id and instant buy
        /// key, or included when a sale is created from a user id.
        /// </summary>
        private readonly IPaymentInformationRepository _paymentInformationRepository;

        private readonly IUserRepository _userRepository;
        
        private readonly IAddressRepository _addressRepository;

        /// <summary>
        /// Source of the per-client MerchantKey, AquirerUrl and SaleClientId that every gateway
        /// call needs.
        /// </summary>
        private readonly ISaleConfigurationRepository _configurationRepository;

        /// <summary>
        /// Read only to learn whether anti-fraud is enabled for the sale client when building a
        /// sale request.
        /// </summary>
        private readonly ISaleClientRepository _saleClientRepository;

        /// <summary>
        /// Public and replaceable through setLog at any time.
        /// </summary>
        public ILog _log;

        #endregion

        #region Construtor

        /// <summary>
        /// Dependencies are stored as given with no null checks, so a null repository only surfaces
        /// when a method first uses it.
        /// </summary>
        public PaymentService(IPaymentRepository paymentRepository,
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

        #endregion

        #region Métodos

        public void setLog(ILog log)
        {
            _log = log;
        }

        #region IPaymentService

        /// <see cref="IPaymentService.GetPayments(string, string, string)"/>
        public IEnumerable<Repositories.Entities.Transaction> GetPayments(string salesClientId, string userExternalId, string cardIdinstantbuy = null)
        {
            // The repository takes its filters in a different order: user external id first, sale
            // client id last, with transaction id and client NSU left null so only user, card and
            // client filter.
            return _paymentRepository.GetPayments(userExternalId, null, null, cardIdinstantbuy, salesClientId);
        }


        /// <see cref="IPaymentService.GetPayment(string, string, string, string, string, bool)"/>
        public Repositories.Entities.Transaction GetPayment(string salesClientId, string userExternalId = null, string saleTransactionId = null, string clientNsu = null, string cardIdinstantbuy = null, bool requestToAquirer = true)
        {
            // Loaded even when requestToAquirer is false; only the gateway branch uses it.
            var vSalesConfiguration = _configurationRepository.GetConfiguration(salesClientId);

            // SingleOrDefault yields null when no row matches and throws InvalidOperationException
            // when the filters match more than one, so callers must narrow the query to one
            // transaction.
            var vCurrentTransaction =
                _paymentRepository.GetPayments(userExternalId, saleTransactionId, clientNsu, cardIdinstantbuy, salesClientId).SingleOrDefault();

            if (vCurrentTransaction == null)
            {
                throw new NoDataFoundException("Nenhuma transação foi encontrada.");
            }

            // A transaction stored as unsuccessful is returned as is, with no gateway query and no
            // update.
            if (!vCurrentTransaction.Success)
                return vCurrentTransaction;

            if (requestToAquirer)
            {
                // Guid.Parse throws FormatException if the configured merchant key is not a GUID,
                // before any request is made.
                GatewayServiceClient client = new GatewayServiceClient(Guid.Parse(vSalesConfiguration.MerchantKey), new Uri(vSalesConfiguration.AquirerUrl));
                // The setting is process-wide and affects connections opened afterward, not only
                // this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Queries by the OrderKey stored when the sale was created; Guid.Parse throws if
                // it is not a GUID.
                var vResult = client.Sale.QueryOrder(Guid.Parse(vCurrentTransaction.OrderKey));

                if (vResult.HttpStatusCode != HttpStatusCode.OK)
                {
                    // A 404 becomes NoDataFoundException; any other non-OK status becomes
                    // StoneTransactionException whose message joins the error descriptions, e.g.
                    // "Invalid card | Expired" for two items.
                    if (vResult.HttpStatusCode == HttpStatusCode.NotFound)
                    {
                        throw new NoDataFoundException("Transação não encontrada na Stone");
                    }
                    else
                        throw new StoneTransactionException(vResult.HttpStatusCode, "Error", string.Join(" | ", vResult.Response.ErrorReport.ErrorItemCollection.Select(item => item.Description)));
                }

                // The analysis is optional; when present it is stored against the transaction's
                // SaleTransactionId before the status update.
                AntiFraudAnalysis vAntiFraudAnalysis = vResult.AdaptAntiFraudResult();
                if (vAntiFraudAnalysis != null)
                {
                    _paymentRepository.AddOrUpdateAntiFraud(vCurrentTransaction.SaleTransactionId, vAntiFraudAnalysis);
                }

                // The gateway's status is written onto the loaded object in place, then persisted
                // at the next step; the same object is returned.
                vResult.AdaptTransactionStatus(vCurrentTransaction);

                _paymentRepository.UpdateTransaction(vCurrentTransaction);
            }

            return vCurrentTransaction;
        }

        /// <see cref="IPaymentService.Include(string, string, string, int, ILogService, User)"/>
        public PaymentTransaction Include(string salesClientId, string instantBuyKey, string clientSerialNumber, int valueInCents, ILogService logService = null, User user=null)
        {
            // Instant buy path: the card is identified by its stored key, so no card data comes
            // from the caller.
            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Iniciando inclusão de pagamento para o usuário através da chave instantanea " + instantBuyKey + " requisitado pelo cliente " + salesClientId, "", Layers.External));

            var vSalesConfiguration = _configurationRepository.GetConfiguration(salesClientId);

            // The user is found by sale client id and instant buy key; if several match, the first
            // is used.
            var vUser = _userRepository.GetUsers(null,null,(int)vSalesConfiguration.SaleClientId,instantBuyKey).FirstOrDefault();
            if (vUser == null)
                throw new NoDataFoundException("Nenhum usuário encontrado com a Instant Buy Key " + instantBuyKey);

            // Payment information must belong to that user's ExternalId and the same key;
            // otherwise NoDataFoundException.
            PaymentInfomation vPaymentInfomation = _paymentInformationRepository.GetPaymentInfomations(vUser.ExternalId, instantBuyKey).FirstOrDefault();
            if (vPaymentInfomation == null)
                throw new NoDataFoundException("Nenhuma informação de pagamento encontrado com a Instant Buy Key " + instantBuyKey);

            // No address is looked up on this path; null is passed on to the sale request builder.
            Address vAddress = null;

            // The caller's order id becomes ClientOrderId for the duplicate check; the core
            // Include fills Succeeded and TransactionId on this object before it is returned.
            PaymentTransaction vTransaction = new PaymentTransaction { ClientOrderId = clientSerialNumber, InstantBuyKey = instantBuyKey, ValueInCents = valueInCents };
            // Passes the user found by key and pInstantBuy true, so the instant sale request
            // builder is chosen.
            Include(salesClientId, vUser, vAddress, vPaymentInfomation,vTransaction, logService, true);
            return vTransaction;
        }

        /// <see cref="IPaymentService.Include(string, User, Address, PaymentInfomation, PaymentTransaction, ILogService)"/>
        public void Include(string salesClientId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null)
        {
            // Same flow as the instant buy path but with a regular sale request built from the
            // given user and address.
            Include(salesClientId, user, address, paymentInfo, paymentTransaction, logService, false);
        }

        /// <see cref="IPaymentService.Include(string, User, Address, PaymentInfomation, PaymentTransaction, ILogService, bool)"/>
        public void Include(string salesClientId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null, bool pInstantBuy=false)
        {
            var vSalesConfiguration = _configurationRepository.GetConfiguration(salesClientId);

            var vSaleClient = _saleClientRepository.Get(vSalesConfiguration.SaleClientId);

            #region Validations

            // The duplicate check runs before any gateway call, so a repeated ClientOrderId for
            // the same sale client throws without sending a sale.
            if (_paymentRepository.TransactionExists(paymentTransaction.ClientOrderId,vSalesConfiguration.SaleClientId))
                throw new TransactionAlreadyExistsException(paymentTransaction.ClientOrderId, salesClientId, "Transação já cadastrada pelo cliente.");

            #endregion

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            GatewayServiceClient client = new GatewayServiceClient(Guid.Parse(vSalesConfiguration.MerchantKey), new Uri(vSalesConfiguration.AquirerUrl));

            // A fresh GUID identifies this sale locally; it is stored on the transaction and is
            // the key StoreRollback uses to find the row again.
            string vSaleTransactionId = Guid.NewGuid().ToString();

            CreateSaleRequest vSaleRequest;
            // Only the flag differs between the branches; it selects the instant or the regular
            // request builder.
            if (pInstantBuy)
            {
                vSaleRequest = GetFromUserInformation(user,address, paymentTransaction, vSalesConfiguration, vSaleTransactionId, vSaleClient.EnableAntiFraud,true);
            }
            else
            {
                vSaleRequest = GetFromUserInformation(user, address, paymentTransaction, vSalesConfiguration, vSaleTransactionId, vSaleClient.EnableAntiFraud, false);
            }

            #region Save Log Stone Request

            // RestLogs keeps a request/response pair: saveLog returns an id, and updLog later
            // writes the response into the same entry.
            var vLogRequest = new ObjectModel();
            RestLogs vRequestLog = new RestLogs();

            vLogRequest.Header = "Iniciada transação da Stone";
            // The stored request body is the payment information in JSON only when logVerbose is
            // "1"; any other value stores the placeholder text.
            vLogRequest.Body = ConfigurationManager.AppSettings["logVerbose"] == "1" ? JsonConvert.SerializeObject(paymentInfo) : "INFORMACOES SENSIVEIS";

            long vLogRequestId = vRequestLog.saveLog(vLogRequest, (short)LogLevel.INFO, 0, paymentTransaction.ApcId);

            #endregion


            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Enviando requisição à Stone para o usuário " + user.ExternalId, ConfigurationManager.AppSettings["logVerbose"] == "1" ? JsonConvert.SerializeObject(vSaleRequest) : "INFORMACOES SENSIVEIS", Layers.External));
            // The create call is outside the try block, so an exception here propagates without
            // any void attempt.
            var vResult = client.Sale.Create(vSaleRequest);

            #region Save Log Stone Response
            var vLogResponse = new ObjectModel();

            vLogResponse.Header = "Recebendo resposta da transação da Stone";
            // The full gateway response is logged regardless of logVerbose.
            vLogResponse.Body = JsonConvert.SerializeObject(vResult);

            vRequestLog.updLog(vLogResponse, (short)LogLevel.INFO, vLogRequestId, 0);
            #endregion

            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Pagamento requisitado à Stone para o usuário " + user.ExternalId, JsonConvert.SerializeObject(vResult), Layers.External));
            // Every exception inside this block, including the StoneTransactionException thrown on
            // purpose below, reaches the catch, which decides whether to void.
            try
            {
                //Adaptando transação
                Repositories.Entities.Transaction vTransaction = vResult.AdaptTransactionFromSaleResponse(vSaleTransactionId);
                // The gateway response lacks the local ids, so user, payment info, order id and
                // sale client are copied in before registering.
                vTransaction.UserId = paymentInfo.UserId;
                vTransaction.PaymentInfoId = paymentInfo.Id;
                vTransaction.ClientOrderId = paymentTransaction.ClientOrderId;
                vTransaction.SaleClientId = vSalesConfiguration.SaleClientId;
                // On an unsuccessful result the requested amount is stored, e.g. a declined sale
                // of 1500 cents is still recorded with 1500.
                if (!vTransaction.Success) vTransaction.AmmountInCents = paymentTransaction.ValueInCents;

                _paymentRepository.RegisterTransaction(vTransaction);

                if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Informações da transação incluidas", JsonConvert.SerializeObject(vTransaction)));

                // Succeeded depends only on HTTP 201 Created, while capture below depends on the
                // adapted Success flag; a 201 whose card transaction was not authorized returns
                // with Succeeded true and no capture.
                paymentTransaction.Succeeded = vResult.HttpStatusCode == HttpStatusCode.Created;
                paymentTransaction.TransactionId = vTransaction.SaleTransactionId;

                if (vTransaction.Success)
                {
                    //Captura transação
                    if (logService != null) logService.AddToBatch(Log.CreateInformationLog("Capturando transação.", JsonConvert.SerializeObject(vTransaction)));
                    // Capture uses the OrderKey from the create response; if capture or the update
                    // after it throws, the catch voids the order because the sale was Created.
                    var vManageResponse = client.Sale.Manage(ManageOperationEnum.Capture, Guid.Parse(vTransaction.OrderKey));
                    if (logService != null) logService.AddToBatch(Log.CreateInformationLog("Pagamento foi capturado com sucesso.", JsonConvert.SerializeObject(vManageResponse)));

                    // The manage response gives a new Transaction; local ids and OperationId are
                    // copied from the registered one so the update targets the same record.
                    Repositories.Entities.Transaction vUpdateTransaction = vManageResponse.AdaptTransactionFromManageResponse(vTransaction);
                    vUpdateTransaction.UserId = vTransaction.UserId;
                    vUpdateTransaction.PaymentInfoId = vTransaction.PaymentInfoId;
                    vUpdateTransaction.ClientOrderId = vTransaction.ClientOrderId;
                    vUpdateTransaction.SaleClientId = vTransaction.SaleClientId;
                    vUpdateTransaction.OperationId = vTransaction.OperationId;
                    // As on creation, a failed capture keeps the amount already recorded.
                    if (!vUpdateTransaction.Success)
                        vUpdateTransaction.AmmountInCents = vTransaction.AmmountInCents;
                    _paymentRepository.UpdateTransaction(vUpdateTransaction);
                }

                // Any Created sale returns here, captured or not.
                if (paymentTransaction.Succeeded) return;

                // The error record is linked to the registered transaction's Id, so
                // RegisterTransaction must run first.
                var error = vResult.AdaptErrorFromSaleResponse(vTransaction.Id);
                _paymentRepository.RegisterTransactionError(error);
                if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Erros da transação incluídas com sucesso", JsonConvert.SerializeObject(error)));

                // Descriptions are concatenated with a trailing separator, e.g. two items give "A
                // | B | ".
                var message = vResult.Response.ErrorReport.ErrorItemCollection.Aggregate(string.Empty, (current, errorDetail) => current + (errorDetail.Description + " | "));
                // This throw reaches the catch, which rethrows it unchanged since the status is
                // not Created.
                throw new StoneTransactionException(vResult.HttpStatusCode, vResult.Response.ErrorReport.Category, message, error);
            }
            catch (Exception)
            {
                // Only a sale the gateway created is undone; any other failure is rethrown without
                // contacting the gateway again.
                if (vResult.HttpStatusCode != HttpStatusCode.Created)
                    throw;

                // Voids by the OrderKey in the create response, not a stored value, so it works
                // even if registration never happened.
                var rollbackResult = client.Sale.Manage(ManageOperationEnum.Void, vResult.Response.OrderResult.OrderKey);

                if (logService != null)
                    logService.AddToBatch(Log.CreateWarningLog("Cancelando a solicitação de crédito devivo a uma falha na transação.", JsonConvert.SerializeObject(rollbackResult)));

                // Updates the stored row only if it was registered and the void answered OK.
                StoreRollback(rollbackResult, vSaleTransactionId);

                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }    
        }
        
        /// <see cref="IPaymentService.Include(string, string, PaymentTransaction, ILogService)"/>
        public void Include(string userExternalId, string salesClientId, PaymentTransaction paymentTransaction, ILogService logService = null)
        {
            // User-id path: the request is built from the user's stored user and address records,
            // and payment information is included inside the try block, so a failure storing it
            // after a Created sale also triggers the void.
            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Iniciando inclusão de pagamento para o usuário " + userExternalId + " requisitado pelo cliente " + salesClientId));

            var vSalesConfiguration = _configurationRepository.GetConfiguration(salesClientId);

            var vSaleClient = _saleClientRepository.Get(vSalesConfiguration.SaleClientId);

            #region Validations

            // Same duplicate check as the other path, before any gateway call.
            if (_paymentRepository.TransactionExists(paymentTransaction.ClientOrderId, vSalesConfiguration.SaleClientId))
                throw new TransactionAlreadyExistsException(paymentTransaction.ClientOrderId, salesClientId, "Transação já cadastrada pelo cliente.");

            #endregion

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            GatewayServiceClient client = new GatewayServiceClient(Guid.Parse(vSalesConfiguration.MerchantKey), new Uri(vSalesConfiguration.AquirerUrl));

            string vSaleTransactionId = Guid.NewGuid().ToString();

            // Throws NoDataFoundException before any gateway call if the user or an address is
            // missing.
            CreateSaleRequest vSaleRequest = this.GetFromUserInformation(userExternalId, paymentTransaction, vSalesConfiguration, vSaleTransactionId, vSaleClient.EnableAntiFraud);

            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Enviando requisição à Stone para o usuário " + userExternalId, ConfigurationManager.AppSettings["logVerbose"] == "1" ? JsonConvert.SerializeObject(vSaleRequest) : "INFORMACOES SENSIVEIS"));
            // Unlike the other path, no RestLogs entry is written here; only the optional batch
            // log records the exchange.
            var vResult = client.Sale.Create(vSaleRequest);

            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Pagamento requisitado à Stone para o usuário " + userExternalId, JsonConvert.SerializeObject(vResult)));
            try
            {
                //Incluindo informações do pagamento
                PaymentInfomation vPaymentInfomation = paymentTransaction.AdaptPaymentInformationFromSaleResponse();

                _paymentInformationRepository.Include(userExternalId, vPaymentInfomation);

                if (logService != null)
                    logService.AddToBatch(Log.CreateDebugLog("Informações de pagamento incluídas para o usuário " + userExternalId, ConfigurationManager.AppSettings["logVerbose"] == "1" ? JsonConvert.SerializeObject(vPaymentInfomation) : "INFORMACOES SENSIVEIS"));

                //Adaptando transação
                Repositories.Entities.Transaction vTransaction = vResult.AdaptTransactionFromSaleResponse(vSaleTransactionId);
                // User and payment info ids come from the payment information just included, which
                // the transaction then references.
                vTransaction.UserId = vPaymentInfomation.UserId;
                vTransaction.PaymentInfoId = vPaymentInfomation.Id;
                vTransaction.ClientOrderId = paymentTransaction.ClientOrderId;
                vTransaction.SaleClientId = vSalesConfiguration.SaleClientId;
                // A failed sale keeps the requested amount, as on the other path.
                if (!vTransaction.Success)vTransaction.AmmountInCents = paymentTransaction.ValueInCents;

                _paymentRepository.RegisterTransaction(vTransaction);

                if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Informações da transação incluidas", JsonConvert.SerializeObject(vTransaction)));

                // Same rule as the other path: Succeeded follows HTTP 201 only; capture follows
                // the adapted Success flag.
                paymentTransaction.Succeeded = vResult.HttpStatusCode == HttpStatusCode.Created;
                paymentTransaction.TransactionId = vTransaction.SaleTransactionId;

                if (vTransaction.Success)
                {
                    //Captura transação
                    if (logService != null) logService.AddToBatch(Log.CreateInformationLog("Capturando pagamento.", JsonConvert.SerializeObject(vTransaction)));
                    // Capture by OrderKey; an exception here or in the update below leads to a
                    // void in the catch.
                    var vManageResponse = client.Sale.Manage(ManageOperationEnum.Capture, Guid.Parse(vTransaction.OrderKey));
                    if (logService != null) logService.AddToBatch(Log.CreateInformationLog("Pagamento foi capturado com sucesso.", JsonConvert.SerializeObject(vManageResponse)));

                    // Ids and OperationId are carried over so the update applies to the registered
                    // row.
                    Repositories.Entities.Transaction vUpdateTransaction = vManageResponse.AdaptTransactionFromManageResponse(vTransaction);
                    vUpdateTransaction.UserId = vTransaction.UserId;
                    vUpdateTransaction.PaymentInfoId = vTransaction.PaymentInfoId;
                    vUpdateTransaction.ClientOrderId = vTransaction.ClientOrderId;
                    vUpdateTransaction.SaleClientId = vTransaction.SaleClientId;
                    vUpdateTransaction.OperationId = vTransaction.OperationId;
                    if (!vUpdateTransaction.Success)
                        vUpdateTransaction.AmmountInCents = vTransaction.AmmountInCents;
                    _paymentRepository.UpdateTransaction(vUpdateTransaction);
                }

                // Created sales end here, whether or not capture ran.
                if (paymentTransaction.Succeeded) return;

                // The error is recorded against the registered transaction before the exception is
                // built from the same error report.
                var error = vResult.AdaptErrorFromSaleResponse(vTransaction.Id);
                _paymentRepository.RegisterTransactionError(error);
                if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Erros da transação incluídas com sucesso", JsonConvert.SerializeObject(error)));

                var message = vResult.Response.ErrorReport.ErrorItemCollection.Aggregate(string.Empty, (current, errorDetail) => current + (errorDetail.Description + " | "));
                throw new StoneTransactionException(vResult.HttpStatusCode, vResult.Response.ErrorReport.Category, message, error);
            }
            catch (Exception)
            {
                // Non-Created results are rethrown untouched; only created sales are voided.
                if (vResult.HttpStatusCode != HttpStatusCode.Created)
                    throw;

                // Void uses the OrderKey from the create response.
                var rollbackResult = client.Sale.Manage(ManageOperationEnum.Void, vResult.Response.OrderResult.OrderKey);

                if (logService != null)
                    logService.AddToBatch(Log.CreateWarningLog("Cancelando a solicitação de crédito devivo a uma falha na transação.", JsonConvert.SerializeObject(rollbackResult)));

                // Records the void on the stored transaction when one exists and the void answered
                // OK.
                StoreRollback(rollbackResult, vSaleTransactionId);

                throw;
            }
        }

        #region Create Sale Request Structure

        /// <summary>
        /// A registered transaction takes the result of the void that rolled its sale back, as a cancellation does.
        /// </summary>
        private void StoreRollback(HttpResponse<ManageSaleResponse> rollbackResult, string saleTransactionId)
        {
            // Looked up by sale transaction id alone; null when the failure came before
            // RegisterTransaction, in which case nothing is stored.
            var vStoredTransaction = _paymentRepository.GetPayments(null, saleTransactionId).SingleOrDefault();
            if (vStoredTransaction != null && rollbackResult.HttpStatusCode == HttpStatusCode.OK)
            {
                // Each card result is adapted onto the same stored transaction, and one update
                // follows the loop.
                foreach (var creditCardTransaction in rollbackResult.Response.CreditCardTransactionResultCollection)
                    creditCardTransaction.AdaptSalesCancel(vStoredTransaction);
                _paymentRepository.UpdateTransaction(vStoredTransaction);
            }
        }

        /// <summary>
        /// Resolves the user and an address from their repositories and delegates to the static
        /// builder with instantBuy left false.
        /// </summary>
        private CreateSaleRequest GetFromUserInformation(string userExternalId, PaymentTransaction paymentTransaction, SalesConfiguration configuration, string saleTransactionId, bool enableAntiFraud)
        {
            // Only the external id filters users; other criteria are null.
            List<User> vUsers = _userRepository.GetUsers(userExternalId, null, null, null).ToList();

            if (!vUsers.Any())
                throw new NoDataFoundException(ErrorMessages.UserNotFound);

            // Single throws InvalidOperationException if more than one user matches the external
            // id.
            User vUser = vUsers.Single();

            #region Address
            //Address
            var vAddresses = _addressRepository.GetAddresses(userExternalId, null, null, null).ToList();

            if (!vAddresses.Any())
                throw new NoDataFoundException(ErrorMessages.AddressNotFound);

            // With several addresses, the first one returned is used.
            var vAddress = vAddresses.First();
            #endregion

            return GetFromUserInformation(vUser, vAddress, paymentTransaction, configuration, saleTransactionId, enableAntiFraud);
        }

        /// <summary>
        /// Static because it only chooses between the two request builders on PaymentTransaction;
        /// instantBuy defaults to false, so the string overload always gets a regular request.
        /// </summary>
        private static CreateSaleRequest GetFromUserInformation(User user, Address userAddress, PaymentTransaction paymentTransaction, SalesConfiguration configuration, string saleTransactionId, bool enableAntFraud, bool instantBuy=false)
        {
            #region CreateRequest
            if (instantBuy)
                return paymentTransaction.CreateStoneInstantSaleRequest(user, userAddress, configuration, saleTransactionId, enableAntFraud);
            return paymentTransaction.CreateStoneSaleRequest(user,userAddress, configuration, saleTransactionId, enableAntFraud);
            #endregion
        }

        #endregion

        /// <see cref="IPaymentService.Cancel(string, string, string, long, ILogService)"/>
        public void Cancel(string salesClientId, string userExternalId, string saleTransactionId, long pApcId, ILogService logService = null)
        {
            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Iniciando cancelamento de pagamento " + saleTransactionId + " para o usuário " + userExternalId + " requisitado pelo cliente " + salesClientId));

            // Configuration supplies the merchant key and acquirer URL for the void.
            var vSalesConfiguration = _configurationRepository.GetConfiguration(salesClientId);

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            GatewayServiceClient client = new GatewayServiceClient(Guid.Parse(vSalesConfiguration.MerchantKey), new Uri(vSalesConfiguration.AquirerUrl));

            // Filtered by user and sale transaction id; SingleOrDefault throws if more than one
            // row matches.
            var vTransaction = _paymentRepository.GetPayments(userExternalId, saleTransactionId, null, null, null).SingleOrDefault();

            #region Save Log Stone Request

            var vLogRequest = new ObjectModel();
            RestLogs vRequestLog = new RestLogs();

            vLogRequest.Header = "Iniciado cancelamento da Stone";
            vLogRequest.Body = "TransactionID: " + saleTransactionId;

            // The request log entry is saved before the not-found check, so a cancel for an
            // unknown transaction leaves a request entry with no response.
            long vLogRequestId = vRequestLog.saveLog(vLogRequest, (short)LogLevel.INFO, 0, pApcId);

            #endregion

            if (vTransaction == null)
            {
                throw new NoDataFoundException("Transação selecionada não foi encontrada");
            }

            // Voids by the stored OrderKey; Guid.Parse throws if it is not a GUID.
            var vResult = client.Sale.Manage(ManageOperationEnum.Void, Guid.Parse(vTransaction.OrderKey));

            #region Save Log Stone Response
            var vLogResponse = new ObjectModel();

            vLogResponse.Header = "Recebendo resposta de cancelamento da Stone";
            vLogResponse.Body = JsonConvert.SerializeObject(vResult);

            vRequestLog.updLog(vLogResponse, (short)LogLevel.INFO, vLogRequestId, 0);
            #endregion

            // A void the gateway refuses leaves the stored transaction as it is.
            if (vResult.HttpStatusCode != HttpStatusCode.OK)
                throw new StoneTransactionException(vResult.HttpStatusCode, vResult.Response?.ErrorReport?.Category, string.Join(" | ", vResult.Response?.ErrorReport?.ErrorItemCollection?.Select(item => item.Description) ?? new string[0]));

            // Each card result is adapted onto the same transaction, which is saved after each
            // one, e.g. two results give two updates of the same row.
            foreach (var creditCardTransaction in vResult.Response.CreditCardTransactionResultCollection)
            {
                creditCardTransaction.AdaptSalesCancel(vTransaction);

                _paymentRepository.UpdateTransaction(vTransaction);
            }        
        }

        public string GetUserByClientNsu(string saleClientId, string clientNsu)
        {
            // Pure pass-through; the repository resolves the user id from the client NSU within
            // the sale client.
            return _paymentRepository.GetUSerIdByClientNsu(saleClientId, clientNsu);
        }


        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations, string commaDelimitedSelectedTransactionStatus, string commaDelimitedSelectedOrderStatus, int pageSize, int pageNumber,out int totalCount, string saleTransactionId = null, string userExternalId = null, string saleClientKey=null)
        {
            // Paging and totalCount are computed by the repository; this layer adds nothing.
            return _paymentRepository.GetAdminPayments(startDate,endDate,commaDelimitedSelectedOperations, commaDelimitedSelectedTransactionStatus, commaDelimitedSelectedOrderStatus,pageSize,pageNumber,out totalCount,saleTransactionId,userExternalId,saleClientKey);
        }

        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations = null, string commaDelimitedSelectedTransactionStatus = null, string commaDelimitedSelectedOrderStatus = null, string saleTransactionId = null, string userExternalId = null, string saleClientKey=null)
        {
            int totalCount;

            // One page of int.MaxValue rows returns everything in the range at once; the count is
            // discarded.
            return GetAdminPayments(startDate,endDate,commaDelimitedSelectedOperations,commaDelimitedSelectedTransactionStatus,commaDelimitedSelectedOrderStatus,int.MaxValue, 1,out totalCount, saleTransactionId, userExternalId, saleClientKey);
        }

        public IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId)
        {
            // History rows for one sale transaction, straight from the repository.
            return _paymentRepository.GetPaymentHistories(saleTransactionId);
        }

        public Error GetTransactionError(string saleClientId, string clientOrderId)
        {
            // Looks up the error by sale client and client order id; the transaction id slot is
            // null.
            return _paymentRepository.GetTransactionError(null,saleClientId, clientOrderId);
        }

        public Error GetTransactionError(string saleTransactionId)
        {
            // Looks up by sale transaction id; the sale client and client order slots are null.
            return _paymentRepository.GetTransactionError(saleTransactionId, null, null);
        }

        public IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId)
        {
            // All anti-fraud analyses stored for the transaction, as the repository returns them.
            return _paymentRepository.GetTransactionAnalyses(saleTransactionId);
        }

        public void CaptureTransaction(string saleTransactionId)
        {
            // Loaded by sale transaction id; the merchant key comes from this record, not from the
            // sale configuration.
            var vTransaction = _paymentRepository.GetPayment(saleTransactionId);

            // Only a transaction in status 'A' may be captured; any other status throws a plain
            // Exception before the gateway is contacted.
            if (vTransaction.Status != 'A')
                throw new Exception();

            // The acquirer address is fixed in code here instead of the configuration's AquirerUrl
            // used elsewhere.
            GatewayServiceClient client = new GatewayServiceClient(Guid.Parse(vTransaction.MerchantKey), new Uri("https://transaction.stone.com.br"));

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //Captura transação
            var vManageResponse = client.Sale.Manage(ManageOperationEnum.Capture, Guid.Parse(vTransaction.OrderKey));

            // Same adaptation as the capture in Include: local ids carried over, and a failed
            // capture keeps the stored amount.
            Repositories.Entities.Transaction vUpdateTransaction = vManageResponse.AdaptTransactionFromManageResponse(vTransaction);
            vUpdateTransaction.UserId = vTransaction.UserId;
            vUpdateTransaction.PaymentInfoId = vTransaction.PaymentInfoId;
            vUpdateTransaction.ClientOrderId = vTransaction.ClientOrderId;
            vUpdateTransaction.SaleClientId = vTransaction.SaleClientId;
            if (!vUpdateTransaction.Success)
                vUpdateTransaction.AmmountInCents = vTransaction.AmmountInCents;
            _paymentRepository.UpdateTransaction(vUpdateTransaction);
        }

        public void UpdatePaymentInformation(PaymentInfomation paymentInformation)
        {
            // Pass-through to the payment information repository.
            _paymentInformationRepository.Update(paymentInformation);
        }

        /// <summary>
        /// Gateway notifications carry no client header, so they reach the default service; the update is the database's.
        /// </summary>
        public bool UpdatePaymentStatusFromNotificationRef(string pTransaction, bool pIsPaid) => _paymentRepository.UpdatePaymentStatusByReferenceId(pTransaction, pIsPaid);

        // Operations of the other gateways' controllers: not offered here.
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, ILogService logService = null) => throw new NotSupportedException();
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, string cavv, string xid, int eci, ILogService logService = null) => throw new NotSupportedException();
        public void IncludeSafetypay(string clientSaleId, User user, Address address, SafetypayTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public Repositories.Entities.Transaction Include(PaymentTransaction paymentTransaction, string terminalId, string clientSaleId, ILogService logService = null) => throw new NotSupportedException();
        public Repositories.Entities.Transaction Register(PaymentTransaction transactionRequest, string saleClientId, ILogService logService) => throw new NotSupportedException();
        public void UpdateStatus(TransactionNotification notification, ILogService logService = null) => throw new NotSupportedException();
        /// <summary>
        /// The notification status update is served by UpdatePaymentStatusFromNotificationRef; this
        /// name only throws.
        /// </summary>
        public bool UpdatePaymentStatusFromNotification(string pTransaction, bool pIsPaid) => throw new NotSupportedException();
        public CancelTransaction Cancel(string salesClientId, string orderKey, ILogService logService = null) => throw new NotSupportedException();
        public Repositories.Entities.Transaction CancelTran(string salesClientId, string userExternalId, string saleTransactionId, ILogService logService = null) => throw new NotSupportedException();
        public bool CancelPaymentById(string transactionId, string saleClientId, long appLogId) => throw new NotSupportedException();
        public string GetPaymentConfirmationFromMP(string transactionId, string saleClientId) => throw new NotSupportedException();
        public Repositories.Entities.Transaction GetPayment(string transactionId) => throw new NotSupportedException();
        public string GetPayment(string id, ILogService _logService, string saleClientId) => throw new NotSupportedException();
        public Repositories.Entities.Transaction GetLinkAndQR(PaymentTransaction transactionRequest, string saleClientId, ILogService logService) => throw new NotSupportedException();
        public Repositories.Entities.Transaction GetStatus(string transactionId, string saleClientId) => throw new NotSupportedException();
        public GetToken3DS GetToken(string clientSaleId, string tokenModel) => throw new NotSupportedException();
        public bool ClientNotify(string transactions, ILogService _logService) => throw new NotSupportedException();
        public object ValidateCard(PaymentTransaction cardInfo, string saleClientId) => throw new NotSupportedException();
        public IEnumerable<Repositories.Entities.Transaction> GenerateTransactionReport(string InitDate, string EndDate, string saleClientId) => throw new NotSupportedException();
        public object RetryCapture(Array RequestIds, string saleClientId) => throw new NotSupportedException();
        public Array GetNotCapturedTransaction() => throw new NotSupportedException();

        #endregion

        /// <see cref="IPaymentService.Update(TransactionNotification, ILogService)"/>
        public void Update(TransactionNotification notification, ILogService logService = null)
        {
            // Notifications identify the transaction by the gateway's OrderKey.
            IList<Repositories.Entities.Transaction> vTransactions = _paymentRepository.GetPaymentByTransactionInformation(notification.OrderKey);

            // No match gives NoDataFoundException; more than one makes the following
            // SingleOrDefault throw InvalidOperationException.
            if (!vTransactions.Any())
                throw new NoDataFoundException(ErrorMessages.NoTransactionFoundFromNotification);
                
            Repositories.Entities.Transaction vTransaction = vTransactions.SingleOrDefault();

            if (vTransaction == null)
            {
                throw new StoneTransactionException(HttpStatusCode.NotFound,"NotFound","Transação com a chave "+notification.OrderKey+" não foi encontrado.");
            }

            // Serialized before the notification is applied, so the logged body is the stored
            // state prior to the update.
            if (logService != null) logService.AddToBatch(Log.CreateDebugLog("Informações da notificação adaptadas para transação", JsonConvert.SerializeObject(vTransaction)));

            // The notification's data is written onto the loaded transaction in place, then
            // persisted by the next step.
            notification.AdaptTransactionFromNotification(vTransaction);

            _paymentRepository.UpdateTransaction(vTransaction);

            if (logService != null)
                logService.AddToBatch(Log.CreateDebugLog("Atualização realizada com sucesso", string.Empty));
        }

        #endregion
    }
}
