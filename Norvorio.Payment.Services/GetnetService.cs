/*
 * Charges a credit card through an external acquirer, stores the result, and reads stored
 * transactions back. In Include, the sales client's configuration supplies the endpoint URLs and
 * credentials. The service then gets an OAuth access token, tokenizes the card number and sends a
 * single-instalment charge using the token. CreateTransaction and GetTransactionStatusId map the
 * response into a repository Transaction, which is persisted, and the new sale transaction id and
 * success flag are written onto the caller's PaymentTransaction. GetPayment and
 * UpdatePaymentInformation work only against the repositories. The second namespace holds a static
 * helper that requests a client-credentials access token with RestSharp and returns it, or error
 * text, in a GetNetResponse, plus plain data classes for items and shipping details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QUATEZO.Framework.Payments.GetNet.API.Model;
using log4net;
using Newtonsoft.Json;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Services.Getnet.GetNet.API;
using System.Text;
using RestSharp;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Norvorio.Payment.Services.Getnet.GetNet.API.Request;
using Norvorio.Payment.Services.Interfaces;
using CreditPaymentRequest = Norvorio.Payment.Services.Getnet.GetNet.API.Request.CreditPaymentRequest;
using Customer = Norvorio.Payment.Services.Getnet.GetNet.API.Request.Customer;
using CreditPaymentResponse = Norvorio.Payment.Services.Getnet.GetNet.API.Request.CreditPaymentResponse;



namespace Norvorio.Payment.Services
{
    /// <summary>
    /// Card payment service for the acquirer. Only card charging, stored payment lookup and payment
    /// information update are handled; every other interface member throws NotSupportedException,
    /// so callers must route those operations to another service.
    /// </summary>
    public class GetnetService : IPaymentService
    {
        /// <summary>
        /// Serves two paths: GetPayment queries stored transactions through it, and Include
        /// registers each charge attempt, approved or refused, through it.
        /// </summary>
        readonly IPaymentRepository _paymentRepository;
        /// <summary>
        /// Read only by UpdatePaymentInformation, which hands the entity straight to its Update
        /// method.
        /// </summary>
        readonly IPaymentInformationRepository _paymentInformationRepository;
        private readonly IUserRepository _userRepository;
        readonly IAddressRepository _addressRepository;
        /// <summary>
        /// Queried by sales client id at the start of Include; the returned configuration supplies
        /// the three endpoint URLs, the merchant key used as seller id and the acquirer client
        /// credentials.
        /// </summary>
        readonly ISaleConfigurationRepository _configurationRepository;
        readonly ISaleClientRepository _saleClientRepository;

        /// <summary>
        /// Stores the injected repositories as given, without null checks, so a missing repository
        /// only shows up as a NullReferenceException when a method that reads it runs.
        /// </summary>
        public GetnetService(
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

        public IEnumerable<Norvorio.Payment.Repositories.Entities.Transaction> GetPayments(string salesClientId,string userExternalId, string cardIdinstantbuy = null)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Answers from the local repository alone: requestToAquirer is never read, so passing true
        /// makes no remote call and the row comes back as Include last stored it. salesClientId is
        /// passed to the query alongside the optional filters.
        /// </summary>
        public Norvorio.Payment.Repositories.Entities.Transaction GetPayment(
            string salesClientId,
            string userExternalId = null, 
            string saleTransactionId = null, 
            string clientNsu = null, 
            string cardIdinstantbuy = null,
            bool requestToAquirer = true
        )
        {
            // SingleOrDefault throws if the filters match more than one stored transaction, so
            // callers must pass enough filters to pin down one row; with all filters null that
            // depends entirely on the repository query.
            var transaction = _paymentRepository.GetPayments(userExternalId, saleTransactionId, clientNsu, cardIdinstantbuy, salesClientId).SingleOrDefault();
            // An empty result is reported as NoDataFoundException rather than a null return, so
            // callers never need a null check here.
            if (transaction == null)
            {
                throw new NoDataFoundException("Nenhuma transação foi encontrada.");
            }
            
            // A failed transaction is returned the same way as a successful one, not raised as an
            // exception, so callers must inspect Success themselves.
            if (!transaction.Success)
            {
                return transaction;
            }

            return transaction;
        }

        public PaymentTransaction Include(string clientSaleId, string instantBuyKey, string clientSerialNumber, int valueInCents, ILogService logService = null, User user = null)
        {
            throw new NotSupportedException();
        }
        
        public void Include(string salesClientId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null)
        {
            // Forwards with pInstantBuy false; the full overload does not read that flag, so both
            // paths charge the same way.
            Include(salesClientId, user, address, paymentInfo, paymentTransaction, logService, false);
        }
        
        public void IncludeSafetypay(string clientSaleId, User user, Address address, SafetypayTransaction paymentTransaction, ILogService logService = null)
        {
                throw new NotSupportedException();
        }
        
        public void Include(string userExternalId, string clientSaleId, PaymentTransaction paymentTransaction, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Runs the whole charge synchronously and reports the outcome only through
        /// paymentTransaction, whose TransactionId and Succeeded are set once the attempt is
        /// stored. A refused charge returns normally with Succeeded false. A token failure, a
        /// remote or mapping error, or a failed save throws, is logged when logService is present,
        /// and is rethrown. user feeds the customer data, address the billing address, and
        /// paymentInfo the UserId and PaymentInfoId of the stored row.
        /// </summary>
        public void Include(
            string salesClientId, 
            User user, 
            Address address, 
            PaymentInfomation paymentInfo, 
            PaymentTransaction paymentTransaction,
            ILogService logService = null,
            bool pInstantBuy = false
            )
        {

            // The configuration for the sales client supplies the endpoint URLs, merchant key and
            // acquirer credentials; a missing configuration surfaces as a NullReferenceException
            // on the next line, inside no try block.
            var configuration = _configurationRepository.GetConfiguration(salesClientId);
            var saleClient = _saleClientRepository.Get(configuration.SaleClientId);

            // The client is created per call from the OAuth, card token and charge URLs of this
            // sales client, so each call targets the endpoints configured for its own sales
            // client.
            var getnetPaymentService 
                = new GetnetPaymentService(configuration.OAuthUrl, configuration.CardTokenUrl, configuration.AquirerUrl);

            // The internal sale transaction id is generated here, before any remote call, and is
            // the key later written back to the caller through paymentTransaction.TransactionId.
            var saleTransactionId = Guid.NewGuid().ToString();
            // The merchant key doubles as the seller id: it goes into the card token request, the
            // charge body and the PayWithCredit call.
            var seller_id = configuration.MerchantKey; 
            // Client id and secret are used only to build the access token request below.
            var cliente_id = configuration.AcquirerClientId; 
            var client_secret = configuration.AcquirerClientSecret;
            
            // Failures from the token request through registration are all caught below; the
            // configuration and sale client lookups above sit outside this block and reach the
            // caller without a failure log.
            try
            {
                var authTokenRequest = new AuthTokenRequest
                {
                    GetnetClienteId = cliente_id,
                    GetnetClienteSecret = client_secret
                };

                // Every log call is guarded by a null check because logService is optional; with
                // null, Include still charges and stores but records nothing.
                if (logService != null)
                {
                    // Only the client id is logged; the secret is deliberately left out of the
                    // serialized object.
                    logService.AddToBatch(Log.CreateDebugLog("Solicitação do AuthToken a GETNET", JsonConvert.SerializeObject(new { authTokenRequest.GetnetClienteId }), Layers.ExternalCommunication));
                }

                // One access token is fetched per Include and reused for both the card token call
                // and the charge call; nothing here caches or refreshes it.
                var authTokenResponse = getnetPaymentService.GetAuthToken(authTokenRequest);

                // Branches on the Success flag alone; AccessToken itself is not checked before it
                // is passed on.
                if (authTokenResponse.Success)
                {
                    if (logService != null)
                    {
                        logService.AddToBatch(Log.CreateDebugLog("Solicitação do AuthToken a GETNET realizada com sucesso", JsonConvert.SerializeObject(new { authTokenRequest.GetnetClienteId }), Layers.ExternalCommunication));
                    }
                    
                    // The card number is tokenized first and only the returned token is sent in
                    // the charge. The card token response is not checked for success, so a failed
                    // tokenization still reaches the charge call with whatever NumberToken holds.
                    var cardTokenRequest = new CardTokenRequest(paymentTransaction.CardNumber.ToString(CultureInfo.InvariantCulture), user.Id.ToString(CultureInfo.InvariantCulture), authTokenResponse.AccessToken, seller_id);
                    // user.Id, formatted with the invariant culture, is the customer id both for
                    // tokenization and, below, for the charge's Customer, so the two calls refer
                    // to the same customer.
                    var cardTokenResponse = getnetPaymentService.GetCardToken(cardTokenRequest);

                    // ValueInCents goes out unchanged as Amount, e.g. 1990 stays 1990, with the
                    // currency fixed and sales tax set to zero. The caller's ClientOrderId is sent
                    // as the order id and is also copied onto the stored transaction later. In the
                    // customer block, a missing PhoneNumber is sent as an empty string and
                    // HouseNumber as its invariant-culture text.
                    var getnetPaymentRequest = new Getnet.GetNet.API.Request.CreditPaymentRequest
                    {
                        SellerId = seller_id,
                        Amount = paymentTransaction.ValueInCents,
                        Currency = "BRL",
                        Order = new Getnet.GetNet.API.Request.Order
                        {
                            OrderId = paymentTransaction.ClientOrderId,
                            SalesTax = 0,
                            ProductType = "service"
                        }
                    };
                    
                    // First and last names come from splitting FullName on single spaces: "Ana
                    // Maria Souza" gives "Ana" and "Souza". A one-word name yields the same word
                    // for both, and a null FullName throws.
                    getnetPaymentRequest.Customer = new Getnet.GetNet.API.Request.Customer
                    {
                        CustomerId = user.Id.ToString(CultureInfo.InvariantCulture),
                        FirstName = user.FullName.Split(' ').First(),
                        LastName = user.FullName.Split(' ').Last(),
                        Name = user.FullName,
                        Email = user.Email,
                        DocumentType = user.FiscalDocumentType,
                        DocumentNumber = user.FiscalDocument,
                        PhoneNumber = user.PhoneNumber.HasValue?user.PhoneNumber.Value.ToString(CultureInfo.InvariantCulture):string.Empty,
                        BillingAddress = new Getnet.GetNet.API.Request.BillingAddress()
                        {
                            Street = address.Street,
                            Number = address.HouseNumber.ToString(CultureInfo.InvariantCulture),
                            Complement = address.Complement,
                            District = address.District,
                            City = address.City,
                            State = address.State,
                            Country = address.Country,
                            PostalCode = address.ZipCode
                        }
                    };
                    
                    // Always a single-instalment, immediately captured (FULL) charge without
                    // pre-authorization, authentication or card storage.
                    getnetPaymentRequest.Credit = new Getnet.GetNet.API.Request.CreditRequest
                    {
                        Authenticated = false,
                        Delayed = false,
                        PreAuthorization = false,
                        NumberInstallments = 1,
                        SaveCardData = false,
                        SoftDescriptor = "NORVORIO",
                        TransactionType = "FULL",
                        CreditCard = new Getnet.GetNet.API.Request.CreditCard
                        {
                            ExpirationYear = paymentTransaction.ValidThru.Year.ToString(CultureInfo.InvariantCulture).Substring(2,2),
                            ExpirationMonth = paymentTransaction.ValidThru.Month.ToString(CultureInfo.InvariantCulture),
                            SecurityCode = paymentTransaction.SecurityCode,
                            CardholderName = paymentTransaction.HolderName,
                            NumberToken = cardTokenResponse.NumberToken,
                            Brand = paymentTransaction.CreditCardBrand
                        }
                    };
                    
                    // The card block above formats expiry as a two-digit year and an unpadded
                    // month: ValidThru in March 2027 gives ExpirationYear "27" and ExpirationMonth
                    // "3". PayWithCredit receives the access token and seller id beside the
                    // request body. The code below treats a response with Success false as a
                    // refusal and still stores it.
                    var creditPaymentResponse = getnetPaymentService.PayWithCredit(getnetPaymentRequest, authTokenResponse.AccessToken, seller_id);

                    // Both branches serialize the whole charge response into the debug log;
                    // nothing is logged when logService is null.
                    if (logService != null && creditPaymentResponse.Success)
                    {
                        logService.AddToBatch(Log.CreateDebugLog("Pagamento aprovado com sucesso pela GETNET", JsonConvert.SerializeObject(creditPaymentResponse), Layers.ExternalCommunication));
                    }
                    else if (logService != null)
                    {
                        logService.AddToBatch(Log.CreateDebugLog("Pagamento reprovado pela GETNET", JsonConvert.SerializeObject(creditPaymentResponse), Layers.ExternalCommunication));
                    }

                    // The transaction is built and stored whether the charge was approved or
                    // refused, so declined attempts are recorded too.
                    var transaction = CreateTransaction(creditPaymentResponse, paymentTransaction.CardNumber.ToString(CultureInfo.InvariantCulture), saleTransactionId);
                    // These ownership fields come from the caller's paymentInfo and the
                    // configuration, not from the acquirer, tying the row to the stored payment
                    // information and sales client; CreateTransaction leaves them unset.
                    transaction.UserId = paymentInfo.UserId;
                    transaction.PaymentInfoId = paymentInfo.Id;
                    transaction.ClientOrderId = paymentTransaction.ClientOrderId;
                    transaction.SaleClientId = configuration.SaleClientId;
                    transaction.MerchantKey = configuration.MerchantKey;

                    // A refused response may carry no amount, so the requested amount is stored
                    // instead; on success the amount comes from the acquirer response.
                    if (transaction.Success == false)
                    {
                        transaction.AmmountInCents = paymentTransaction.ValueInCents;
                    }

                    // Persisting happens before the caller's object is updated; if registration
                    // throws, paymentTransaction keeps no TransactionId and the exception is
                    // rethrown below.
                    _paymentRepository.RegisterTransaction(transaction);

                    // The id handed back is the GUID generated before the remote calls, not any
                    // acquirer key, so it is the value to pass to GetPayment as saleTransactionId.
                    paymentTransaction.TransactionId = transaction.SaleTransactionId;

                    paymentTransaction.Succeeded = transaction.Success;
                }
                else
                {
                    if (logService != null)
                    {
                        logService.AddToBatch(Log.CreateDebugLog("Solicitação do AuthToken a GETNET falhou", JsonConvert.SerializeObject(authTokenResponse), Layers.ExternalCommunication));
                    }
                    
                    // Token failure is raised as a plain Exception so that the catch below logs it
                    // as a failure like any other error and rethrows it.
                    throw new Exception("Falha na solicitação do AuthToken");
                }
            }
            catch (Exception ex)
            {
                // Failures of any step, including the token failure raised above and a failed
                // save, are logged under the Business layer with the exception attached.
                if (logService != null)
                {
                    logService.AddToBatch(Log.CreateFailureLog($"Erro ao realizar a transação na GETNET: {ex.Message}", ex, Layers.Business));
                }
                // Bare throw keeps the original stack trace; logging here only adds to the batch
                // and never swallows the error.
                throw;
            }
        }
        
        /// <summary>
        /// Turns a charge response into a new Transaction carrying the internal sale transaction
        /// id, status, amount and masked card number. The plain card number is used only for
        /// masking and is not assigned to any field. The caller then adds the ownership fields and,
        /// on refusal, the requested amount.
        /// </summary>
        private Norvorio.Payment.Repositories.Entities.Transaction CreateTransaction(CreditPaymentResponse creditPaymentResponse, string creditCardNumber, string saleTransactionId)
        {
            var transaction = new Norvorio.Payment.Repositories.Entities.Transaction();

            transaction.Success = creditPaymentResponse.Success;
            transaction.SaleTransactionId = saleTransactionId;
            transaction.OrderKey = creditPaymentResponse.OrderId;
            // Status comes from the same response as Success. A successful response yields an
            // enum-based id or 0, and a refused one yields 2, 9999 or an id taken from a detail
            // code.
            transaction.TransactionStatusId = GetTransactionStatusId(creditPaymentResponse);
            transaction.AmmountInCents = creditPaymentResponse.Amount;
            // Authorized and captured amounts are left null on both paths, even though charges are
            // sent as FULL captures; only AmmountInCents carries the amount.
            transaction.AuthorizedAmmountInCents = null;
            transaction.CapturedAmmountInCents = null;
            // Keeps the first six and last four digits: "4111111111111111" becomes
            // "411111****1111". A number shorter than ten digits repeats digits in both parts.
            transaction.MaskedCreditCardNumber = string.Format("{0}****{1}", new string(creditCardNumber.ToCharArray().Take(6).ToArray()),
                new string(creditCardNumber.ToCharArray().Reverse().Take(4).Reverse().ToArray()));
            if (transaction.Success)
            {
                // The Credit block is read only on success, since a refused response is handled
                // from Details instead.
                transaction.RequestKey = creditPaymentResponse.PaymentId;
                transaction.AquirerMessage = creditPaymentResponse.Credit.ReasonMessage;
                transaction.AquirerName = creditPaymentResponse.Credit.Acquirer;
                transaction.AquirerReturnCode = creditPaymentResponse.Credit.ReasonCode;
                transaction.TransactionAquirerKey = creditPaymentResponse.Credit.AcquirerTransactionId;
                transaction.AuthorizationCode = creditPaymentResponse.Credit.AuthorizationCode;
                // The acquirer authorization time is stored as the capture date, converted to
                // Brazilian time, because charges are sent as FULL captures.
                transaction.CapturedDate = creditPaymentResponse.Credit.AuthorizedAt.ToBrazilianTimeZone();
                // The brand is upper-cased, e.g. "visa" becomes "VISA"; a null or empty brand is
                // stored as an empty string rather than null.
                transaction.CreditCardBrand = !string.IsNullOrEmpty(creditPaymentResponse.Credit.Brand)? creditPaymentResponse.Credit.Brand.ToUpper(): string.Empty;
                // CtfNsu and TransactionAquirerKey end up holding the same acquirer transaction
                // id.
                transaction.CtfNsu = creditPaymentResponse.Credit.AcquirerTransactionId;
            }
            else
            {
                transaction.AquirerMessage = creditPaymentResponse.ErrorMessage;
                // The first detail entry overrides the top-level error message with its
                // description. Details must be non-null here.
                if (creditPaymentResponse.Details.Any())
                {
                    // Only the first detail entry is read; later entries are ignored here and in
                    // GetTransactionStatusId as well.
                    transaction.RequestKey = creditPaymentResponse.Details[0].PaymentId;
                    transaction.AuthorizationCode = creditPaymentResponse.Details[0].AuthorizationCode;
                    transaction.AquirerMessage = creditPaymentResponse.Details[0].Description;
                }


            }

            return transaction;
        }

        /// <summary>
        /// Maps the acquirer result to internal status ids. On success only AUTHORIZED (1) and
        /// APPROVED (6) are recognised; any other status stays 0.
        /// </summary>
        public int GetTransactionStatusId(CreditPaymentResponse creditPaymentResponse)
        {
            var transactionStatusId = 0;

            if (creditPaymentResponse.Success)
            {
                // ToUpper makes the match case-insensitive, so "approved" maps like "APPROVED"; a
                // null Status throws NullReferenceException.
                switch (creditPaymentResponse.Status.ToUpper())
                {
                    case "AUTHORIZED":
                        // The success ids come from the TransactionStatus enum, while each failure
                        // id below is a plain integer literal.
                        transactionStatusId = (int)TransactionStatus.Authorized;
                        break;
                    case "APPROVED":
                        transactionStatusId = (int)TransactionStatus.PaymentConfirmed;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Failures start from the top-level error code: NOT_APPROVED gives 2 and anything
                // else 9999.
                switch (creditPaymentResponse.ErrorCode.ToUpper())
                {
                    // The top-level code is upper-cased too, so "not_approved" also gives 2; a
                    // null ErrorCode throws before any detail is looked at.
                    case "NOT_APPROVED":
                        transactionStatusId = 2;
                        break;
                    default:
                        transactionStatusId = 9999;
                        break;
                }
                // A recognised error code in the first detail entry then replaces the top-level
                // mapping; an unknown detail code keeps it. PAYMENTS-033 and PAYMENTS-049 share
                // 1009.
                if (creditPaymentResponse.Details.Any())
                {
                    // Detail codes are compared exactly, without upper-casing, so "payments-002"
                    // falls to default. Trace: ErrorCode "NOT_APPROVED" with first detail
                    // "PAYMENTS-003" gives 2, then 1001; ErrorCode "DENIED" with first detail
                    // "PAYMENTS-999" gives 9999 and keeps it. First() cannot hit an empty list
                    // here because of the Any check.
                    switch (creditPaymentResponse.Details.First().ErrorCode)
                    {
                        case "PAYMENTS-002":
                            transactionStatusId = 1011;
                            break;
                        case "PAYMENTS-003":
                            transactionStatusId = 1001;
                            break;
                        case "PAYMENTS-033":
                            transactionStatusId = 1009;
                            break;
                        case "PAYMENTS-049":
                            transactionStatusId = 1009;
                            break;
                        case "PAYMENTS-113":
                            transactionStatusId = 1016;
                            break;
                        case "PAYMENTS-116":
                            // PAYMENTS-116 yields 2, the same id as a plain NOT_APPROVED, so
                            // callers cannot tell these two apart from the status id.
                            transactionStatusId = 2;
                            break;
                        case "PAYMENTS-000":
                            transactionStatusId = 1060;
                            break;
                        default:
                            break;
                    }
                }
            }

            return transactionStatusId;
        }
        
        public void  Update(TransactionNotification notification, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        public void UpdateStatus(TransactionNotification notification, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        public void Cancel(string salesClientId, string userExternalId, string saleTransactionId, long pApcId, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        public string GetUserByClientNsu(string saleClientId, string clientNsu)
        {
            throw new NotSupportedException();
        }
        
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, 
            string commaDelimitedSelectedOperations, 
            string commaDelimitedSelectedTransactionStatus,
            string commaDelimitedSelectedOrderStatus, 
            int pageSize, 
            int pageNumber, 
            out int totalCount, 
            string saleTransactionId = null,
            string userExternalId = null, 
            string saleClientKey = null)
        {
            throw new NotSupportedException();
        }
        
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, 
            string commaDelimitedSelectedOperations = null, 
            string commaDelimitedSelectedTransactionStatus = null,
            string commaDelimitedSelectedOrderStatus = null,
            string saleTransactionId = null,
            string userExternalId = null, 
            string saleClientKey = null)
        {
            throw new NotSupportedException();
        }
        
        public IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId)
        {
            throw new NotSupportedException();
        }
        
        public Error GetTransactionError(string saleClientId, string clientOrderId)
        {
            throw new NotSupportedException();
        }
        
        public Error GetTransactionError(string saleTransactionId)
        {
            throw new NotSupportedException();
        }

        
        public IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId)
        {
            throw new NotSupportedException();
        }
        
        public void CaptureTransaction(string saleTransactionId)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Hands the entity straight to the repository, with no acquirer call and no checks here.
        /// </summary>
        public void  UpdatePaymentInformation(PaymentInfomation paymentInformation)
        {
            _paymentInformationRepository.Update(paymentInformation);
        }
        
        /// <summary>
        /// Explicit interface implementation, so it is reachable only through an IPaymentService
        /// reference.
        /// </summary>
        Repositories.Entities.Transaction IPaymentService.CancelTran(string salesClientId, string userExternalId, string saleTransactionId, ILogService logService)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Left empty: this service writes its logs through ILogService, so the log passed in has
        /// no effect.
        /// </summary>
        public void setLog(ILog log)
        {
            
        }

        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, string cavv, string xid, int eci, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        public CancelTransaction Cancel(string salesClientId, string orderKey, long pApcId, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        public GetToken3DS GetToken(string clientSaleId, string tokenModel)
        {
            throw new NotSupportedException();
        }
        
        public Norvorio.Payment.Repositories.Entities.Transaction Include(PaymentTransaction paymentTransaction, string terminalId, string clientSaleId, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        public bool GetPaymentConfirmationFromMP(string transactionId)
        {
            throw new NotSupportedException();
        }
        
        public Norvorio.Payment.Repositories.Entities.Transaction GetPayment(string transactionId)
        {
            throw new NotSupportedException();
        }
        
        public bool UpdatePaymentStatusFromNotification(string pTransaction, bool pIsPaid)
        {
            throw new NotSupportedException();
        }

        public bool GetPaymentConfirmationFromMP(string transactionId, string saleClientId)
        {
            throw new NotSupportedException();
        }

        public Norvorio.Payment.Repositories.Entities.Transaction Include(PaymentTransaction transactionRequest, string saleClientId, ILogService logService)
        {
            throw new NotSupportedException();
        }

        public Norvorio.Payment.Repositories.Entities.Transaction Register(PaymentTransaction transactionRequest, string saleClientId, ILogService logService)
        {
            throw new NotSupportedException();
        }

        public Norvorio.Payment.Repositories.Entities.Transaction GetLinkAndQR(PaymentTransaction transactionRequest, string saleClientId, ILogService logService)
        {
            throw new NotSupportedException();
        }

        public bool GetStatus(string transactionId, string saleClientId)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// A class cannot have two public methods that differ only in return type, so this
        /// Transaction-returning GetStatus is implemented explicitly beside the public bool one.
        /// Callers get this version only through an IPaymentService reference.
        /// </summary>
        Norvorio.Payment.Repositories.Entities.Transaction IPaymentService.GetStatus(string transactionId, string saleClientId)
        {
            throw new NotSupportedException();
        }

        public bool CancelPaymentById(string transactionId, string saleClientId, long appLogId)
        {
            throw new NotSupportedException();
        }

        public bool UpdatePaymentStatusFromNotificationRef(string pTransaction, bool pIsPaid)
        {
            throw new NotSupportedException();
        }

        public string GetPayment(string id, ILogService _logService = null)
        {
            throw new NotSupportedException();
        }

        public bool ClientNotify(string transactions, ILogService _logService)
        {
            throw new NotSupportedException();
        }

        public string GetPayment(string id, ILogService _logService, string saleClientId)
        {
            throw new NotSupportedException();
        }

        public bool ClientNotify(string transactions, ILogService _logService, string saleClientId)
        {
            throw new NotSupportedException();
        }


        public object ValidateCard(PaymentTransaction cardInfo, string saleClientId)
        {
            throw new NotSupportedException();
        }
        
        public IEnumerable<Repositories.Entities.Transaction> GenerateTransactionReport(string InitDate, string EndDate, string saleClientId)
        {
            throw new NotSupportedException();
        }
        
        public CancelTransaction Cancel(string salesClientId, string orderKey, ILogService logService = null)
        {
            throw new NotSupportedException();
        }
        
        
        /// <summary>
        /// Same arrangement as GetStatus: the string-returning interface version is explicit
        /// because a public bool method with the same parameters already exists above.
        /// </summary>
        string IPaymentService.GetPaymentConfirmationFromMP(string transactionId, string saleClientId)
        {
            throw new NotSupportedException();
        }
        
        public Repositories.Entities.Transaction RetryCapture(string RequestId)
        {
            throw new NotSupportedException();
        }
        
        public Array GetNotCapturedTransaction()
        {
            throw new NotSupportedException();
        }
        
        public object RetryCapture(Array RequestIds, string saleClientId)
        {
            throw new NotSupportedException();
        }
       
    }
}

namespace Norvorio.Payment.Services.Getnet.GetNet
{
    /// <summary>
    /// Requests an access token with the OAuth client credentials grant and Basic authentication
    /// built from "clientId:secret".
    /// </summary>
    public static class ConnectToGetNet
    {
        /// <summary>
        /// Retorna Acess_Token
        /// </summary>
        /// <returns>GetNetResponse</returns>
        public static GetNetResponse ConnectionToGetNet(string clienteId, string clientSecretKey)
        {
            var apiUrl = "";
            var getNetTimeOut = "";
            GetNetResponse _response = new GetNetResponse();
            // Basic credentials are the ASCII bytes of "clientId:secret", Base64 encoded, so id
            // "a" and secret "b" give "YTpi". ASCII encoding replaces any non-ASCII character with
            // '?'.
            var _authorizationKey = clienteId + ":" + clientSecretKey;
            var _chaveEncode = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_authorizationKey));
            var client = new RestClient(apiUrl);
            var request = new RestRequest(Method.POST)
            {
                Timeout = Convert.ToInt32(getNetTimeOut)
            };
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Authorization", ("Basic " + _chaveEncode));
            // The body is the form-encoded string for the client credentials grant with scope oob,
            // added as raw UTF-8 bytes under the form content type.
            var param = "scope=oob&grant_type=client_credentials";
            var postData = Encoding.UTF8.GetBytes(param);
            request.AddParameter("application/x-www-form-urlencoded", postData, ParameterType.RequestBody);
            // These ServicePointManager settings are process-wide and affect every later HTTP
            // connection in the application, not just this request.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // RestSharp's Execute reports transport failures on the response object instead of
            // throwing, which is why an empty body below is handled as a returned result.
            var response = client.Execute(request);
            // An empty body is reported through Scope, which then carries the status and error
            // details instead of a token; the Authorization header is filtered out of the
            // parameters so the credentials are not echoed.
            if (response.Content == string.Empty)
            {
                _response.Scope = "Cliente:" + clienteId + request + "Parametros Enviados " + string.Join(",", request.Parameters.Where(p => !string.Equals(p.Name, "Authorization", StringComparison.OrdinalIgnoreCase))) + 
                                  " " + response.StatusCode +" "+ response.ErrorMessage +" "+ response.StatusDescription;
                return _response;
            }
            // JObject.Parse throws for a body that is not a JSON object, such as an HTML error
            // page, and that exception is not caught here.
            var apiResult = JObject.Parse(response.Content);


            // Error responses are also returned through Scope and leave access_token null, so
            // callers must check access_token rather than Scope.
            if ((apiResult.SelectToken("error")) != null)
            {
                // Scope receives the parsed error JSON as text, followed by a space and the client
                // id.
                _response.Scope = apiResult + " " + clienteId;
                return _response;
            }
            // Without an error field, a missing access_token or token_type makes SelectToken
            // return null and ToString throw NullReferenceException.
            _response.Scope = (apiResult.SelectToken("access_token")).ToString();
            _response.access_token = (apiResult.SelectToken("access_token")).ToString();
            // Convert.ToInt16 throws OverflowException for expires_in values above 32767.
            _response.expires_in = Convert.ToInt16(apiResult.SelectToken("expires_in"));
            _response.token_type = (apiResult.SelectToken("token_type")).ToString();
            return _response;


        }
    }
    /// <summary>
    /// Item data shape with lower-case member names, which Newtonsoft.Json writes unchanged under
    /// its default naming; value is decimal while quantity is text.
    /// </summary>
    public class GetNetItemsModel
    {
        public string name
        {
            get;
            set;
        }
        public decimal value
        {
            get;
            set;
        }
        public string quantity
        {
            get;
            set;
        }
        public string sku
        {
            get;
            set;
        }

    }

    /// <summary>
    /// Carries the outcome of ConnectionToGetNet: on success all four members are set, while on an
    /// empty body or an error response only Scope is set, holding diagnostic text. expires_in is an
    /// int although the parser converts it through Int16.
    /// </summary>
    public class GetNetResponse
    {
        public string access_token
        {
            get;
            set;
        }
        public int expires_in
        {
            get;
            set;
        }
        public string token_type
        {
            get;
            set;
        }
        public string Scope
        {
            get;
            set;
        }
       
    }
    /// <summary>
    /// Shipping address shape; snake_case names such as postal_code are written as the JSON field
    /// names as they stand, since nothing renames them.
    /// </summary>
    public class GetNetShippingAddressModel
    {
        public string street
        {
            get;
            set;
        }
        public string complement
        {
            get;
            set;
        }
        public string number
        {
            get;
            set;
        }
        public string district
        {
            get;
            set;
        }
        public string city
        {
            get;
            set;
        }
        public string state
        {
            get;
            set;
        }
        public string country
        {
            get;
            set;
        }
        public string postal_code
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Recipient and shipping details, nesting GetNetShippingAddressModel as address;
    /// shipping_amount is the only numeric member.
    /// </summary>
    public class GetNetShippingInfoModel
    {
        public string first_name
        {
            get;
            set;
        }
        public string name
        {
            get;
            set;
        }
        public string email
        {
            get;
            set;
        }
        public string phone_number
        {
            get;
            set;
        }
        public int shipping_amount
        {
            get;
            set;
        }
        public GetNetShippingAddressModel address
        {
            get;
            set;
        }
    }
}
