/*
 * Implements IPaymentService over the Mercado Pago API for two payment flows: Include creates a
 * PIX payment and stores the QR code it returns, and Register creates a checkout preference and
 * stores its redirect link. Both flows read the sale client's configuration, reject a
 * ClientOrderId already registered for that client, tag the request with a fresh GUID as
 * external_reference, and write a REST log row before the call that is updated after it. Each then
 * saves a PaymentInfomation row first and a Transaction that points at it second. The GUID becomes
 * the transaction's SaleTransactionId, so GetPayment, GetPaymentWithStatus and
 * UpdatePaymentStatusFromNotificationRef can map provider data back to local rows. Methods taking
 * a saleClientId treat "Confirmation" as a marker for a parameterless ApiClient and a new
 * PaymentRepository, and most other interface members throw NotSupportedException.
 */
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.Services.MercadoPago.MercadoPago;
using Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages;
using Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages.QrCode;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;

namespace Norvorio.Payment.Services.MercadoPago
{
    /// <summary>
    /// Stateless apart from the injected repositories: every call builds its own ApiClient, and
    /// request data lives only in locals, so one instance can serve successive calls.
    /// </summary>
    public class MercadoPagoService : IPaymentService
    {
        #region Construtor

        /// <summary>
        /// Set only by the six-argument constructor. The "Confirmation" branches,
        /// UpdatePaymentStatusFromNotification and ClientNotify create their own PaymentRepository
        /// instead of using these fields.
        /// </summary>
        private readonly IPaymentRepository _paymentRepository;
        private readonly IPaymentInformationRepository _paymentInformationRepository;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Assigned here but not read by any method of this class.
        /// </summary>
        private readonly IAddressRepository _addressRepository;
        /// <summary>
        /// Resolves a saleClientId into a SalesConfiguration, which gives the SaleClientId used in
        /// duplicate checks and the AccessToken copied into MerchantKey.
        /// </summary>
        private readonly ISaleConfigurationRepository _configurationRepository;
        private readonly ISaleClientRepository _saleClientRepository;

        /// <summary>
        /// With this constructor every repository field stays null, so only the paths that create
        /// their own PaymentRepository and ApiClient can run without a NullReferenceException.
        /// </summary>
        public MercadoPagoService()
        {
        }

        public MercadoPagoService(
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

        #endregion Construtor

        #region GetToken

        /// <summary>
        /// The value "Confirmation" in saleClientId is a marker and is not a client id. It makes
        /// the call use the parameterless ApiClient instead of the per-client configuration. Only
        /// the status of the first result from the provider is returned, or null when it has none.
        /// </summary>
        public string GetPaymentConfirmationFromMP(string transactionId, string saleClientId)
        {
            ILogService logService = null;
            // The caller passes the local transaction id, but the provider is searched by the
            // external reference stored with it, so the id is translated before any branch runs.
            string saleTransactionId = new PaymentRepository().GetExternalReference(transactionId).ToString();
            if (saleClientId == "Confirmation")
            {
                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateDebugLog("GetPaymentConfirmationFromMP -> TransactionId: " + transactionId + " | SaleClient: " + saleClientId
                                        + " | SaleTransactionId: " + saleTransactionId, "", Layers.Services));
                }
                var apiClient = new Norvorio.Payment.Services.MercadoPago.MercadoPago.ApiClient();
                return apiClient.RequestPaymentInfo(saleTransactionId).results.FirstOrDefault()?.status;
            }
            else
            {
                // Non-marker path: the ApiClient is built from the client's own configuration, so
                // the lookup runs under that client's credentials.
                var apiClient = new Norvorio.Payment.Services.MercadoPago.MercadoPago.ApiClient(_configurationRepository.GetConfiguration(saleClientId), logService: logService);
                return apiClient.RequestPaymentInfo(saleTransactionId).results.FirstOrDefault()?.status;
            }
        }

        #endregion GetToken

        #region Include

        /// <summary>
        /// Starts a PIX payment: builds a PixPaymentRequest, posts it through RequestOrder and
        /// stores the QR code text and image from the response. The returned Transaction has
        /// Success false and Authorized status; confirmation arrives later through the notification
        /// URL. Any failure is logged as a warning and rethrown.
        /// </summary>
        public Transaction Include(PaymentTransaction paymentTransaction, string terminalId, string
            salesClientId, ILogService logService = null)
        {
            Transaction lTransaction = null;
            try
            {
                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateDebugLog("Iniciando inclusão de pagamento PIX para o terminal " + terminalId + " requisitado pelo cliente " + salesClientId, "", Layers.Services));
                }

                // The configuration is looked up by the caller's client key, and its SaleClientId
                // is what the duplicate check and the stored transaction use.
                var vConfiguration = _configurationRepository.GetConfiguration(salesClientId);
                var vSaleClient = _saleClientRepository.Get(vConfiguration.SaleClientId);
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.1 - Iniciando a transação", "", Layers.Services));

                // Duplicate check runs before any provider call, so a repeated ClientOrderId
                // throws TransactionAlreadyExistsException without creating a second PIX charge.
                if (_paymentRepository.TransactionExists(paymentTransaction.ClientOrderId
                    , vConfiguration.SaleClientId))
                {
                    throw new TransactionAlreadyExistsException(paymentTransaction.ClientOrderId, salesClientId,
                        "Transação PIX já cadastrada pelo cliente.");
                }

                // Sets the process-wide protocol for ServicePointManager connections, so it must
                // run before the ApiClient request and also affects every later connection in the
                // process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                PaymentInfomation lPaymentInformation = new PaymentInfomation();
                lPaymentInformation.PMCode = (int)TransactionPaymentMode.PIX;
                // The payer's email is stored as the holder name.
                lPaymentInformation.HolderName = paymentTransaction.Email;

                // A new GUID per request becomes external_reference and, through
                // CreateTransaction, the SaleTransactionId, so notifications carrying this
                // reference can be matched to the row.
                var externalReference = Guid.NewGuid().ToString();
                // If the notificationUrl setting is missing, concatenating null gives an empty
                // string, and notification_url ends up as just the relative path.
                string urlNotification = ConfigurationManager.AppSettings["notificationUrl"];

                PixPaymentRequest lOrder = new PixPaymentRequest();
                // Converts cents to reais as a double: ValueInCents 1050 gives transaction_amount
                // 10.5, and since the next lines concatenate a double, the text follows the
                // current culture ("10.5" or "10,5").
                lOrder.transaction_amount = paymentTransaction.ValueInCents / 100d;
                lOrder.payment_method_id = "pix";
                lOrder.external_reference = externalReference;
                lOrder.notification_url = urlNotification + "/api/mercadopago/pix/recieveconfirmation";

                lOrder.description = "Compra no valor de R$" + lOrder.transaction_amount;

                Identification ident = new Identification();
                ident.number = paymentTransaction.CPF;
                ident.type = paymentTransaction.DocType;

                Payer payer = new Payer(paymentTransaction.Name, paymentTransaction.Email, ident);

                lOrder.payer = payer;

                // One line item at the full amount with quantity 1, so unit_price equals
                // transaction_amount and the item total matches the charge.
                AdditionalInfo addinfo = new AdditionalInfo();

                var item = new Items();
                item.id = "RCMP";
                item.title = "Recarga via Mercado Pago - PIX";
                item.description = "Recarga PIX no valor de R$" + lOrder.transaction_amount;
                item.picture_url = null;
                item.category_id = "Recarga";
                item.quantity = 1;
                item.unit_price = lOrder.transaction_amount;

                addinfo.items = new List<Items>();
                addinfo.items.Add(item);
                // The receiver address is filled with fixed values, not with data from
                // paymentTransaction.
                addinfo.shipments = new Shipments();
                addinfo.shipments.receiver_address = new Receiver_Address();
                addinfo.shipments.receiver_address.zip_code = "00000-000";
                addinfo.shipments.receiver_address.street_number = "100";
                addinfo.shipments.receiver_address.street_name = "Rua Exemplo";

                lOrder.additional_info = addinfo;

                // The request body is written to the REST log before the provider call; the
                // returned id lets the same row be updated with the response at the end of the try
                // block.
                ObjectModel lLogObject = new ObjectModel();
                lLogObject.Header = System.Configuration.ConfigurationManager.AppSettings["mpApiUrl"] + "/v1/payments";
                lLogObject.Body = Newtonsoft.Json.JsonConvert.SerializeObject(lOrder);
                RestLogs lLogManager = new RestLogs();
                // If anything after this throws, the update never runs and the log row keeps only
                // the request.
                long idApp_Log = lLogManager.saveLog(lLogObject, RestLogs.RequirerType.Acquirer, 0, paymentTransaction.ApcId);

                var apiClient = new Norvorio.Payment.Services.MercadoPago.MercadoPago.ApiClient(vConfiguration, logService: logService);
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.2 - Montado o obj de requisição para o Mercado Pago: " + Newtonsoft.Json.JsonConvert.SerializeObject(lOrder), "", Layers.Services));
                // A null response, or one without point_of_interaction data, makes the reads below
                // throw, and that exception reaches the catch block.
                var lPixOrderResponse = apiClient.RequestOrder(lOrder);
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.3 - Response do Mercado Pago: " + Newtonsoft.Json.JsonConvert.SerializeObject(lPixOrderResponse), "", Layers.Services));

                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateDebugLog("Pagamento via PIX requisitado ao Mercado Pago para o terminal " + terminalId,
                        "Request:" + Newtonsoft.Json.JsonConvert.SerializeObject(lOrder) + "\n Response:" + (lPixOrderResponse == null ? "nulo" : Newtonsoft.Json.JsonConvert.SerializeObject(lPixOrderResponse))
                        , Layers.Services));
                }
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.4 - Criando a Transaction: ", "", Layers.Services));
                if (lTransaction == null)
                {
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.1 - Transaction estava Nula ", "", Layers.Services));
                    // CreateTransaction supplies MerchantKey and SaleTransactionId; the lines that
                    // follow fill in the remaining fields from the request and the response.
                    lTransaction = CreateTransaction(externalReference, vConfiguration);
                    lTransaction.Status = (char)TransactionPaymentStatus.Authorized;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.2 - lTransaction.Status: " + lTransaction.Status, "", Layers.Services));
                    lTransaction.ClientOrderId = paymentTransaction.ClientOrderId;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.3 - lTransaction.ClientOrderId: " + lTransaction.ClientOrderId, "", Layers.Services));
                    lTransaction.SaleClientId = vConfiguration.SaleClientId;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.4 - lTransaction.SaleClientId: " + lTransaction.SaleClientId, "", Layers.Services));
                    lTransaction.AmmountInCents = paymentTransaction.ValueInCents;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.5 - lTransaction.AmmountInCents: " + lTransaction.AmmountInCents, "", Layers.Services));
                    lTransaction.PaymentModeCode = (int)TransactionPaymentMode.PIX;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.6 - lTransaction.PaymentModeCode: " + lTransaction.PaymentModeCode, "", Layers.Services));
                    // RequestKey holds the provider's payment id, while SaleTransactionId holds
                    // the GUID reference, so either id can locate the transaction.
                    lTransaction.RequestKey = lPixOrderResponse.id.ToString();
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.7 - lTransaction.PaymentMRequestKeyodeCode: " + lTransaction.RequestKey, "", Layers.Services));
                    lTransaction.QrCode = lPixOrderResponse.point_of_interaction.transaction_data.qr_code;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.8 - lTransaction.QrCode: " + lTransaction.QrCode, "", Layers.Services));
                    // qr_code is the PIX payload text and qr_code_base64 its image; both are
                    // copied again to the PaymentInfomation row below.
                    lTransaction.QrCodeImage = lPixOrderResponse.point_of_interaction.transaction_data.qr_code_base64;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.9 - lTransaction.QrCode: " + lTransaction.QrCodeImage, "", Layers.Services));
                    lTransaction.Success = false;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.4.10 - lTransaction.Success: " + lTransaction.Success, "", Layers.Services));
                }
                else
                {
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.1 - Transaction não estava Nula ", "", Layers.Services));
                    lTransaction.Status = (char)TransactionPaymentStatus.Authorized;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.2 - lTransaction.Status: " + lTransaction.Status, "", Layers.Services));
                    lTransaction.ClientOrderId = paymentTransaction.ClientOrderId;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.3 - lTransaction.ClientOrderId: " + lTransaction.ClientOrderId, "", Layers.Services));
                    lTransaction.SaleClientId = vConfiguration.SaleClientId;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.4 - lTransaction.SaleClientId: " + lTransaction.SaleClientId, "", Layers.Services));
                    lTransaction.AmmountInCents = paymentTransaction.ValueInCents;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.5 - lTransaction.AmmountInCents: " + lTransaction.AmmountInCents, "", Layers.Services));
                    lTransaction.PaymentModeCode = (int)TransactionPaymentMode.PIX;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.6 - lTransaction.PaymentModeCode: " + lTransaction.PaymentModeCode, "", Layers.Services));
                    lTransaction.RequestKey = lPixOrderResponse.id.ToString();
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.7 - lTransaction.PaymentMRequestKeyodeCode: " + lTransaction.RequestKey, "", Layers.Services));
                    lTransaction.QrCode = lPixOrderResponse.point_of_interaction.transaction_data.qr_code;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.8 - lTransaction.QrCode: " + lTransaction.QrCode, "", Layers.Services));
                    lTransaction.QrCodeImage = lPixOrderResponse.point_of_interaction.transaction_data.qr_code_base64;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.9 - lTransaction.QrCode: " + lTransaction.QrCodeImage, "", Layers.Services));
                    lTransaction.Success = false;
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.5.10 - lTransaction.Success: " + lTransaction.Success, "", Layers.Services));
                }

                lPaymentInformation.QrCodeContent = lTransaction.QrCode;
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.6 - lPaymentInformation.QrCodeContent: " + lPaymentInformation.QrCodeContent, "", Layers.Services));
                lPaymentInformation.QrCodeImage = lTransaction.QrCodeImage;
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.7 - lPaymentInformation.QrCodeImage: " + lPaymentInformation.QrCodeImage, "", Layers.Services));
                // PaymentInfomation is saved before the transaction so that its Id can be stored
                // on the transaction as PaymentInfoId.
                _paymentInformationRepository.Include(null, lPaymentInformation);
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.8 - Salvou as Informações na PaymentsInformations: " + Newtonsoft.Json.JsonConvert.SerializeObject(lPaymentInformation), "", Layers.Services));

                // The link is set only when the saved row has a positive Id; otherwise
                // PaymentInfoId stays at its default.
                if (lPaymentInformation != null && lPaymentInformation.Id > 0)
                {
                    logService?.AddToBatch(Log.CreateDebugLog("passo 5.9 - Entrou no If do PaymentInformation que adiciona o ID Gerado à transaction. PaymentInfoId gerado: " + lPaymentInformation.Id, "", Layers.Services));
                    lTransaction.PaymentInfoId = lPaymentInformation.Id;
                }


                logService?.AddToBatch(Log.CreateDebugLog("passo 5.10 - Vai inserir na tabela transaction ", "", Layers.Services));
                // The transaction is registered only after the provider call has succeeded, so a
                // provider failure leaves no Transaction row.
                _paymentRepository.RegisterTransaction(lTransaction);
                logService?.AddToBatch(Log.CreateDebugLog("passo 5.11 - Inseriu na Transaction ", "", Layers.Services));
                ObjectModel lLogObjectRetorno = new ObjectModel();
                lLogObjectRetorno.Header = System.Configuration.ConfigurationManager.AppSettings["mpApiUrl"] + "/v1/payments";
                lLogObjectRetorno.Body = Newtonsoft.Json.JsonConvert.SerializeObject(lPixOrderResponse);
                // Completes the log row created before the call by writing the provider response
                // under the same id.
                lLogManager.updLog(lLogObjectRetorno, RestLogs.RequirerType.Acquirer, idApp_Log, 0);
            }
            catch (Exception exception)
            {
                // The catch does not return a transaction; after logging the serialized exception
                // as a warning it rethrows with throw, which keeps the original stack trace for
                // the caller.
                if (lTransaction == null)
                {
                    lTransaction = new Transaction();
                }

                lTransaction.Success = false;

                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateWarningLog(
                        "Erro ao enviar solicitação de pagamento PIX.",
                        Newtonsoft.Json.JsonConvert.SerializeObject(exception), Layers.Services));
                }

                throw;
            }
            // MerchantKey holds the client's access token, so the logged transaction leaves it out.
            var lLogTransaction = Newtonsoft.Json.Linq.JObject.FromObject(lTransaction);
            lLogTransaction.Remove("MerchantKey");
            logService?.AddToBatch(Log.CreateDebugLog("passo 5.12 - Vai retornar a Transaction" + lLogTransaction.ToString(Newtonsoft.Json.Formatting.None), "", Layers.Services));
            return lTransaction;
            
        }

        /// <summary>
        /// Builds the shared base of a new Transaction: AccessToken from the configuration goes
        /// into MerchantKey and the GUID reference into SaleTransactionId. Every other field is
        /// left to the caller.
        /// </summary>
        private Transaction CreateTransaction(string pSaleTransactionId, SalesConfiguration pConfiguration)
        {
            return new Transaction
            {
                MerchantKey = pConfiguration.AccessToken,
                SaleTransactionId = pSaleTransactionId
            };
        }

        #endregion Include

        #region Update

        /// <summary>
        /// Passes the PaymentInfomation straight to the repository, without any provider call.
        /// </summary>
        public void UpdatePaymentInformation(PaymentInfomation paymentInformation)
        {
            _paymentInformationRepository.Update(paymentInformation);
        }

        #endregion Update

        #region Consultas e Registro

        /// <summary>
        /// Marks a payment paid or unpaid by local transaction id, using a new PaymentRepository so
        /// that it also works with the parameterless constructor.
        /// </summary>
        public bool UpdatePaymentStatusFromNotification(string transactionId, bool pIsPaid)
        {
            return new PaymentRepository().UpdatePaymentStatusByTransactionId(transactionId, pIsPaid);
        }

        /// <summary>
        /// Resolves a provider payment id into the local transaction: RequestExternalId returns the
        /// payment's external_reference, which is the GUID saved as SaleTransactionId, and the
        /// repository maps it back to a transaction whose ToString() is returned.
        /// </summary>
        public String GetPayment(string id, ILogService logService, string saleClientId)
        {
            string externalReference = "";
            string transaction = "";
            // Same "Confirmation" marker as in GetPaymentConfirmationFromMP: the default ApiClient
            // and a new PaymentRepository take the place of the client configuration and the
            // injected repository.
            if (saleClientId == "Confirmation")
            {
                var apiClient = new Norvorio.Payment.Services.MercadoPago.MercadoPago.ApiClient();
                externalReference = apiClient.RequestExternalId(id).external_reference;
                transaction = new PaymentRepository().GetTransactionByReference(externalReference).ToString();
            }
            else
            {
                var apiClient = new Norvorio.Payment.Services.MercadoPago.MercadoPago.ApiClient(_configurationRepository.GetConfiguration(saleClientId), logService: logService);
                externalReference = apiClient.RequestExternalId(id).external_reference;
                transaction = _paymentRepository.GetTransactionByReference(externalReference).ToString();

            }
            return transaction;
        }

        /// <summary>
        /// Does the same lookup as GetPayment but returns the provider's OrderInformation itself,
        /// with transactionId filled in from the local lookup, so the caller gets both the provider
        /// data and the local id.
        /// </summary>
        public OrderInformation GetPaymentWithStatus(string id, ILogService logService, string saleClientId)
        {
            OrderInformation response;
            var externalReference = "";
            var transaction = "";

            if (saleClientId == "Confirmation")
            {
                var apiClient = new ApiClient();
                response = apiClient.RequestExternalId(id);

                externalReference = response.external_reference;

                transaction = new PaymentRepository().GetTransactionByReference(externalReference).ToString();

                response.transactionId = transaction;
            }
            else
            {
                var apiClient = new ApiClient(_configurationRepository.GetConfiguration(saleClientId), logService: logService);
                response = apiClient.RequestExternalId(id);

                externalReference = response.external_reference;

                transaction = _paymentRepository.GetTransactionByReference(externalReference).ToString();

                response.transactionId = transaction;
            }

            return response;
        }

        /// <summary>
        /// Checkout flow: instead of a QR code it creates a checkout preference and stores its
        /// init_point link for redirecting the buyer. The flow otherwise mirrors Include: duplicate
        /// check, GUID reference, log row, PaymentInfomation saved before the transaction, and any
        /// failure logged and rethrown.
        /// </summary>
        public Transaction Register(PaymentTransaction paymentTransaction, string saleClientId, ILogService logService)
        {
            Transaction transaction = null;
            try
            {
                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateDebugLog(
                        "Iniciando inclusão de pagamento via Carteira Digital requisitado pelo cliente " + saleClientId,
                        "",
                        Layers.Services));
                }
                var configuration = _configurationRepository.GetConfiguration(saleClientId);
                var saleClient = _saleClientRepository.Get(configuration.SaleClientId);

                // As in Include, a ClientOrderId already stored for this sale client stops the
                // call before anything is sent to the provider.
                if (_paymentRepository.TransactionExists(paymentTransaction.ClientOrderId
                    , configuration.SaleClientId))
                {
                    throw new TransactionAlreadyExistsException(paymentTransaction.ClientOrderId, saleClientId,
                        "Transação já cadastrada pelo cliente.");
                }

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                PaymentInfomation lPaymentInformation = new PaymentInfomation();
                // This PaymentInfomation carries only the payment mode; no holder name or QR data
                // are stored for the checkout flow.
                lPaymentInformation.PMCode = (int)TransactionPaymentMode.PIX;

                var externalReference = Guid.NewGuid().ToString();
                var urlNotification = ConfigurationManager.AppSettings["notificationUrl"];

                var lApplicationRequest = new CheckoutRequest();

                lApplicationRequest.external_reference = externalReference;
                lApplicationRequest.notification_url = urlNotification + "/api/mercadopago/pix/recieveconfirmation";

                lApplicationRequest.items = new List<PixOrderItem>();
                // A single item priced in reais at the full amount: ValueInCents 2599 gives
                // unit_price 25.99 and a culture-dependent title such as "Compra no valor de
                // 25,99".
                lApplicationRequest.items.Add(new PixOrderItem
                {
                    title = string.Format("Compra no valor de {0}", paymentTransaction.ValueInCents / 100d),
                    unit_price = paymentTransaction.ValueInCents / 100d,
                    quantity = 1,
                    currency_id = "BRL"
                });

                ObjectModel lLogObject = new ObjectModel();
                lLogObject.Header = System.Configuration.ConfigurationManager.AppSettings["mpApiUrl"] + "/checkout/preferences";
                lLogObject.Body = Newtonsoft.Json.JsonConvert.SerializeObject(lApplicationRequest);
                RestLogs lLogManager = new RestLogs();
                long idApp_Log = lLogManager.saveLog(lLogObject, RestLogs.RequirerType.Acquirer, 0, paymentTransaction.ApcId);

                var apiClient = new ApiClient(configuration, logService: logService);

                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateDebugLog("Enviando requisição de pagamento ao Mercado Pago ", Newtonsoft.Json.JsonConvert.SerializeObject(lApplicationRequest), Layers.Services));
                }

                var lApplicationResponse = apiClient.RequestCheckout(lApplicationRequest);

                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateDebugLog("Pagamento requisitado ao Mercado Pago",
                        "Request:" + Newtonsoft.Json.JsonConvert.SerializeObject(lApplicationRequest) + "\n Response:" + (lApplicationResponse == null ? "nulo" : Newtonsoft.Json.JsonConvert.SerializeObject(lApplicationResponse))
                        , Layers.Services));
                }

                ObjectModel lLogObjectRetorno = new ObjectModel();
                lLogObjectRetorno.Header = System.Configuration.ConfigurationManager.AppSettings["mpApiUrl"] + "/v1/payments";
                lLogObjectRetorno.Body = Newtonsoft.Json.JsonConvert.SerializeObject(lApplicationResponse);
                lLogManager.updLog(lLogObjectRetorno, RestLogs.RequirerType.Acquirer, idApp_Log, 0);

                transaction = CreateTransaction(externalReference, configuration);
                transaction.ClientOrderId = paymentTransaction.ClientOrderId;
                transaction.SaleClientId = configuration.SaleClientId;
                transaction.AmmountInCents = paymentTransaction.ValueInCents;
                transaction.PaymentModeCode = (int)TransactionPaymentMode.PIX;
                transaction.Status = (char)TransactionPaymentStatus.Authorized;
                // Here RequestKey takes the GUID reference rather than a provider id, so for this
                // flow RequestKey and SaleTransactionId hold the same value.
                transaction.RequestKey = transaction.SaleTransactionId;
                // Reading init_point throws when the response is null, which sends control to the
                // catch before anything is saved.
                transaction.InitPoint = lApplicationResponse.init_point;
                
                transaction.Success = false;

                _paymentInformationRepository.Include(null, lPaymentInformation);
                // Unlike Include, the Id is copied without a positive check, whatever value the
                // repository left in it.
                transaction.PaymentInfoId = lPaymentInformation.Id;

                _paymentRepository.RegisterTransaction(transaction);

                if (logService != null)
                {
                    // MerchantKey holds the access token, so it is removed from the JSON copy
                    // before logging; the returned transaction still contains it.
                    var lLogTransaction = Newtonsoft.Json.Linq.JObject.FromObject(transaction);
                    lLogTransaction.Remove("MerchantKey");
                    logService.AddToBatch(Log.CreateDebugLog("Informações da transação incluidas",
                        lLogTransaction.ToString(Newtonsoft.Json.Formatting.None), Layers.Services));
                }
            }
            catch (Exception exception)
            {
                if (transaction == null)
                {
                    transaction = new Transaction();
                }

                transaction.Success = false;

                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateWarningLog(
                        "Erro ao enviar solicitação de pagamento PIX.",
                        Newtonsoft.Json.JsonConvert.SerializeObject(exception), Layers.Services));
                }

                throw;
            }

            return transaction;
        }

        /// <summary>
        /// Counterpart of UpdatePaymentStatusFromNotification that is keyed by the reference id
        /// (the GUID external_reference) rather than by the local transaction id, and it uses the
        /// injected repository.
        /// </summary>
        public bool UpdatePaymentStatusFromNotificationRef(string pTransaction, bool pIsPaid)
        {
            return _paymentRepository.UpdatePaymentStatusByReferenceId(pTransaction, pIsPaid);
        }

        /// <summary>
        /// Private helper that is not called inside this class; IPaymentService callers reach the
        /// same lookup through the explicit implementation below.
        /// </summary>
        private Transaction GetPayment(string transactionId)
        {
            return _paymentRepository.GetPaymentByTransactionId(transactionId);
        }

        #endregion Consultas e Registro

        #region outros

        /// <summary>
        /// Sends a "paid" notification only while the stored payment has not succeeded yet: it
        /// returns false if Success is already true, and true otherwise, even when SendMessage
        /// fails, since such a failure is only logged.
        /// </summary>
        public bool ClientNotify(string transactionId, Norvorio.Payment.Logs.Services.ILogService logService)
        {
            NotifyMessage lMessage = new NotifyMessage();
            lMessage.TransactionId = transactionId;
            // Confirmation is stamped with the server's local time, not UTC.
            lMessage.Confirmation = DateTime.Now;
            lMessage.PaymentStatus = "paid";
            // GetPaymentByTransactionId must return a row here; a null result throws when Success
            // is read.
            if (!new PaymentRepository().GetPaymentByTransactionId(transactionId).Success)
            {
                // The message goes through the parameterless ApiClient, not through a
                // client-specific configuration.
                var apiClient = new ApiClient();
                if (!apiClient.SendMessage(lMessage))
                {
                    logService.AddToBatch(Log.CreateDebugLog("Não foi possível enviar a mensagem", "", Layers.Services));
                }
                return true;
            }
            return false;
        }

        #endregion outros

        #region relatorio

        /// <summary>
        /// Maps the client key to its sale client through the configuration, then asks the
        /// repository for transactions between the two date strings; the dates are passed on
        /// without parsing them here.
        /// </summary>
        public IEnumerable<Transaction> GenerateTransactionReport(string pInitDate, string pEndDate, string saleClientId)
        {
            var configuration = _configurationRepository.GetConfiguration(saleClientId);
            var saleClient = _saleClientRepository.Get(configuration.SaleClientId);
            return _paymentRepository.GenerateReport(pInitDate, pEndDate, saleClient.Id);
        }

        #endregion relatorio

        /// <summary>
        /// Explicit interface implementation, reached only through an IPaymentService reference; it
        /// does the same repository lookup as the private GetPayment(string) above.
        /// </summary>
        Transaction IPaymentService.GetPayment(string transactionId)
        {
            return _paymentRepository.GetPaymentByTransactionId(transactionId);
        }

        #region Não suportados

        // Operations Mercado Pago does not offer here throw NotSupportedException, as in GetnetService.
        public IEnumerable<Transaction> GetPayments(string salesClientId, string userExternalId = null, string cardIdinstantbuy = null) => throw new NotSupportedException();
        public Transaction GetPayment(string salesClientId, string userExternalId = null, string saleTransactionId = null, string clientNsu = null, string cardIdinstantbuy = null, bool requestToAquirer = true) => throw new NotSupportedException();
        public PaymentTransaction Include(string clientSaleId, string instantBuyKey, string clientSerialNumber, int valueInCents, ILogService logService = null, User user = null) => throw new NotSupportedException();
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, ILogService logService = null) => throw new NotSupportedException();
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, string cavv, string xid, int eci, ILogService logService = null) => throw new NotSupportedException();
        public void Include(string clientSaleId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public void IncludeSafetypay(string clientSaleId, User user, Address address, SafetypayTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public void Include(string userExternalId, string clientSaleId, PaymentTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        /// <summary>
        /// Status changes from notifications arrive through UpdatePaymentStatusFromNotification and
        /// UpdatePaymentStatusFromNotificationRef instead of this TransactionNotification method.
        /// </summary>
        public void Update(TransactionNotification notification, ILogService logService = null) => throw new NotSupportedException();
        public void UpdateStatus(TransactionNotification notification, ILogService logService = null) => throw new NotSupportedException();
        public void Cancel(string salesClientId, string userExternalId, string saleTransactionId, long pApcId, ILogService logService = null) => throw new NotSupportedException();
        public CancelTransaction Cancel(string salesClientId, string orderKey, ILogService logService = null) => throw new NotSupportedException();
        public Transaction CancelTran(string salesClientId, string userExternalId, string saleTransactionId, ILogService logService = null) => throw new NotSupportedException();
        public string GetUserByClientNsu(string saleClientId, string clientNsu) => throw new NotSupportedException();
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations, string commaDelimitedSelectedTransactionStatus, string commaDelimitedSelectedOrderStatus, int pageSize, int pageNumber, out int totalCount, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null) => throw new NotSupportedException();
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations = null, string commaDelimitedSelectedTransactionStatus = null, string commaDelimitedSelectedOrderStatus = null, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null) => throw new NotSupportedException();
        public IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId) => throw new NotSupportedException();
        /// <summary>
        /// Link and QR creation for this provider go through Register and Include, which return
        /// InitPoint or QrCode on the Transaction.
        /// </summary>
        public Transaction GetLinkAndQR(PaymentTransaction transactionRequest, string saleClientId, ILogService logService) => throw new NotSupportedException();
        public Error GetTransactionError(string saleClientId, string clientOrderId) => throw new NotSupportedException();
        public Error GetTransactionError(string saleTransactionId) => throw new NotSupportedException();
        public IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId) => throw new NotSupportedException();
        public void CaptureTransaction(string saleTransactionId) => throw new NotSupportedException();
        public GetToken3DS GetToken(string clientSaleId, string tokenModel) => throw new NotSupportedException();
        /// <summary>
        /// Status is read from the provider by GetPaymentConfirmationFromMP, which takes the same
        /// transactionId and saleClientId arguments.
        /// </summary>
        public Transaction GetStatus(string transactionId, string saleClientId) => throw new NotSupportedException();
        public bool CancelPaymentById(string transactionId, string saleClientId, long appLogId) => throw new NotSupportedException();
        public object ValidateCard(PaymentTransaction cardInfo, string saleClientId) => throw new NotSupportedException();
        public object RetryCapture(Array RequestIds, string saleClientId) => throw new NotSupportedException();
        public Array GetNotCapturedTransaction() => throw new NotSupportedException();

        /// <summary>
        /// Left empty, as in GetnetService: this service logs through ILogService.
        /// </summary>
        public void setLog(log4net.ILog log)
        {
        }

        #endregion Não suportados
    }
}
