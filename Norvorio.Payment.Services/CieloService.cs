/*
 * Charges cards through the Cielo acquirer, cancels charges, validates cards, retries pending
 * captures and reads stored transactions. It charges either a new card, after tokenizing it and
 * passing a zero-value validation, or a stored token, with or without external 3DS data. Each
 * acquirer-facing operation loads the sale client's configuration, and that configuration is what
 * every CreditCielo call receives. Charge paths build a CieloRequest, send it as JSON and map the
 * returned status with GetTransactionStatusCielo. They capture approved credit payments, turn the
 * response into a Transaction through CreateTransaction and register it in the payment repository.
 * Some paths write the request to RestLogs with saveLog before the call, then pass the returned id
 * to updLog to add the response; all paths report problems by throwing, and most also add debug
 * and failure entries to the optional ILogService batch.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Services.Interfaces;
using System.Net;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Services.Cielo.Cielo;
using Norvorio.Payment.Logs.Enums;
using Norvorio.Payment.Services.Cielo.Generic;
using Norvorio.Payment.Services.Cielo.Credit;

namespace Norvorio.Payment.Services
{
    public partial class CieloService : IPaymentService
    {
        /// <summary>
        /// Repositories injected through the constructor; the service holds no other state between
        /// calls, and each CreditCielo and RestLogs helper is created inside the method that uses
        /// it.
        /// </summary>
        private readonly IPaymentRepository _paymentRepository;
        private readonly IPaymentInformationRepository _paymentInformationRepository;
        private readonly IUserRepository _userRepository;
        private readonly IAddressRepository _addressRepository;
        private readonly ISaleConfigurationRepository _configurationRepository;
        private readonly ISaleClientRepository _saleClientRepository;

        /// <summary>
        /// Construtor que vai inicializar os repositórios.
        /// </summary>
        /// <param name="paymentRepository">Repositorio referente ao pagamento da transação;</param>
        /// <param name="paymentInformationRepository">Repositorio referente às informações de pagamento;</param>
        /// <param name="userRepository">Repositorio referente às informações do usuário que principalmente usa o cartão para realizar as transações</param>
        /// <param name="addressRepository">Repositorio referente ao endereço;</param>
        /// <param name="saleClientRepository">Repositorio referente às informações do cliente de venda;</param>
        /// <param name="configurationRepository">Repositorio referente às configurações de venda do cliente;</param>
        public CieloService(IPaymentRepository paymentRepository, IPaymentInformationRepository paymentInformationRepository, IUserRepository userRepository, IAddressRepository addressRepository, ISaleConfigurationRepository configurationRepository, ISaleClientRepository saleClientRepository)
        {
            // Stored as given with no null check, so a null repository only fails when a method
            // that uses it runs.
            _paymentRepository = paymentRepository;
            _paymentInformationRepository = paymentInformationRepository;
            _userRepository = userRepository;
            _addressRepository = addressRepository;
            _configurationRepository = configurationRepository;
            _saleClientRepository = saleClientRepository;
        }

        /// <summary>
        /// Cancela a transação na Cielo
        /// </summary>
        /// <param name="salesClientId">Id do ciente de venda responsável por executar a venda.</param>
        /// <param name="userExternalId">Id Externo do usuário.</param>
        /// <param name="saleTransactionId">Id da transação referente a visão do cliente.</param>
        /// <param name="logService">Serviço de log que armazena os log de erros.</param>
        public void Cancel(string salesClientId, string userExternalId, string saleTransactionId, long pApcId, ILogService logService = null)
        {
            // Everything runs inside try, so any failure other than a WebException is added to the
            // optional failure log and rethrown unchanged.
            try
            {
                // Takes the first transaction matching the user and the sale transaction id; an
                // empty result gives null, which the ownership check below turns into a not-found
                // error.
                var payment = _paymentRepository.GetPayments(userExternalId, saleTransactionId).FirstOrDefault();
                var salesConfiguration = _configurationRepository.GetConfiguration(salesClientId);

                ObjectModel op = new ObjectModel();
                Norvorio.Payment.Logs.Services.RestLogs rl = new Norvorio.Payment.Logs.Services.RestLogs();

                // The logged header is the acquirer URL, the literal placeholder text and the sale
                // transaction id; the cancel call below receives the stored order key and
                // configuration, not this string.
                op.Header = salesConfiguration.AquirerUrl + "{instantBuyKey}/payments/" + saleTransactionId;
                op.Body = "Endpoint de cancelamento Cielo";
                // The log entry is saved before the existence checks, so it is written even when
                // the cancel is then refused; its id is what updLog needs to attach the response
                // later.
                long ApcLogId = rl.saveLog(op, (int)LogType.s, 0, pApcId);

                // A transaction owned by a different sale client is treated exactly like a missing
                // one, so a client can only cancel its own sales through this method.
                if (payment == null || payment.SaleClientId != salesConfiguration.SaleClientId)
                {
                    throw new CieloTransactionCancelException("error", "Transação não encontrada.");
                }

                // Transactions already marked canceled are refused before any acquirer call is
                // made.
                if (payment.TransactionStatusId == (int)TransactionStatus.Canceled)
                {
                    throw new CieloTransactionCancelException("error", "Transação já cadastrada pelo cliente.");
                }

                CreditCielo _credit = new CreditCielo();
                // The acquirer is addressed by the stored order key of the payment, not by the
                // sale transaction id the caller passed in.
                CancelReturn Response = _credit.CancelPayment(payment.OrderKey, salesConfiguration);


                ObjectModel op2 = new ObjectModel();
                op2.Header = salesConfiguration.AquirerUrl + "{instantBuyKey}/payments/" + saleTransactionId;
                op2.Body = JsonConvert.SerializeObject(Response);
                // Fills the log entry saved above with the serialized cancel response, using the
                // id saveLog returned.
                rl.updLog(op2, (int)LogType.s, ApcLogId, 0);

                // The acquirer's status is mapped to the local status id, the extension builds the
                // updated transaction from it, the return message and the stored payment, and the
                // repository persists the result.
                var transaction = _credit.GetTransactionStatusCielo(Response.Status).AdaptTransactionFromCancelSaleResponse(Response.ReturnMessage, payment);
                _paymentRepository.UpdateTransaction(transaction);
            }
            catch (WebException webEx)
            {
                // Network errors are replaced by a generic exception with a fixed message, and
                // this branch adds no failure log entry.
                throw new Exception("Ocorreu um erro no servidor, contate o administrador do sistema...");
            }
            catch (Exception ex)
            {
                // Logging happens only when a log service was passed; the bare throw keeps the
                // original exception and its stack trace.
                if (logService != null)
                    logService.AddToBatch(Log.CreateFailureLog(string.Format("Erro ao realizar a transação na CIELO: {0}", ex.Message), ex, Layers.Services));

                throw;
            }
        }

        /// <summary>
        /// Reads only the local repository, filtering by the sale client id plus whichever optional
        /// filters are given.
        /// </summary>
        public Transaction GetPayment(string salesClientId, string userExternalId = null, string saleTransactionId = null, string clientNsu = null, string cardIdinstantbuy = null, bool requestToAquirer = true)
        {
            // SingleOrDefault throws when more than one row matches, so the filters must pin down
            // one transaction; no match gives null.
            var output = _paymentRepository.GetPayments(userExternalId, saleTransactionId, clientNsu, cardIdinstantbuy, salesClientId).SingleOrDefault();

            // An empty result becomes NoDataFoundException instead of a null return.
            if (output == null)
                throw new NoDataFoundException("Nenhuma transação foi encontrada.");
            // Failed transactions are returned just like successful ones, so the caller must read
            // Success to tell them apart.
            if (!output.Success)
                return output;

            return output;
        }

        public IEnumerable<Transaction> GetPayments(string salesClientId, string userExternalId, string cardIdinstantbuy = null)
        {
            // The sale client id goes to the repository's saleClientKey parameter and no sale
            // transaction id filter is applied; the sequence is returned as the repository gives
            // it, possibly empty.
            return _paymentRepository.GetPayments(userExternalId, cardIdinstantbuy: cardIdinstantbuy, saleClientKey: salesClientId);
        }

        public Transaction GetTransactionByOrderKey(string pOrderKey)
        {
            // Returns the repository result directly; the second Cancel overload treats a null
            // here as transaction not found.
            return _paymentRepository.GetTransactionByOrderKey(pOrderKey);
        }

        public PaymentTransaction Include(string clientSaleId, string instantBuyKey, string clientSerialNumber, int valueInCents, ILogService logService = null, User user = null)
        {
            // Reorders the arguments into the stored-token overload, passing an empty security
            // code and using clientSerialNumber as the client order id; user defaults to null,
            // which that overload rejects with NoDataFoundException.
            return Include(clientSaleId, user, instantBuyKey, "", valueInCents, clientSerialNumber, logService);
        }

        /// <summary>
        /// Cria a solicitação de pagamento no servidor de negócio através dos parâmetros.
        /// </summary>
        /// <param name="clientSaleId">Cliente que está criando a requisição.</param>
        /// <param name="user">Usuário associado à Instant Buy Key.</param>
        /// <param name="address">Endereço de cadastro do usuário.</param>
        /// <param name="paymentInfo">Informações de pagamento.</param>
        /// <param name="paymentTransaction">Dados da transação a ser realizada.</param>
        /// <param name="logService">Serviço de log a ser utilizado pelo método.</param>
        public void Include(string clientSaleId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null)
        {
            // Everything runs inside try so that every exception thrown below, including the
            // duplicate, zero-auth and rejection ones, is logged once in the catch and rethrown.
            try
            {
                var salesConfiguration = _configurationRepository.GetConfiguration(clientSaleId);

                // Duplicate guard: a client order id already registered for this sale client
                // aborts the charge before any card data is sent to the acquirer.
                if (_paymentRepository.TransactionExists(paymentTransaction.ClientOrderId, salesConfiguration.SaleClientId))
                {
                    throw new TransactionAlreadyExistsException(paymentTransaction.ClientOrderId, clientSaleId, "Transação já cadastrada pelo cliente.");
                }


                CieloRequest cieloRequest = new CieloRequest();
                CreditCielo _credit = new CreditCielo();
                CardValidationInfo cardValidationInfo = new CardValidationInfo();
                CardToken cardToken = new CardToken();
                // This GUID becomes the transaction's SaleTransactionId through CreateTransaction
                // and is copied back to paymentTransaction.TransactionId at the end.
                string guidTransaction = Guid.NewGuid().ToString();

                // Normalizes the brand by substring tests on the upper-cased text, in this order:
                // text containing MAS becomes Master, then VISA or VISSA becomes Visa, then ELO or
                // ELLO becomes elo, and any other brand passes through as sent. For example,
                // "mastercard" becomes "Master". A null brand throws at ToUpper.
                if (paymentInfo.CreditCardBrand.ToUpper().Contains("MAS") || paymentInfo.CreditCardBrand.ToUpper().Contains("MASTER") || paymentInfo.CreditCardBrand.ToUpper().Contains("MASTTER"))
                {
                    paymentInfo.CreditCardBrand = "Master";
                }
                else if (paymentInfo.CreditCardBrand.ToUpper().Contains("VISA") || paymentInfo.CreditCardBrand.ToUpper().Contains("VISSA"))
                {
                    paymentInfo.CreditCardBrand = "Visa";
                }
                else if (paymentInfo.CreditCardBrand.ToUpper().Contains("ELO") || paymentInfo.CreditCardBrand.ToUpper().Contains("ELLO"))
                {
                    paymentInfo.CreditCardBrand = "elo";
                }

                // Month is zero-padded by hand and joined with the full year, so month 3 gives
                // "03" and month 11 stays "11"; SaveCard asks the acquirer to keep the card with
                // the charge.
                CardRequest card = new CardRequest
                {
                    CardNumber = paymentTransaction.CardNumber.ToString(),
                    Holder = paymentInfo.HolderName,
                    ExpirationDate = (paymentInfo.ValidThru.Month.ToString().Length != 1 ? paymentInfo.ValidThru.Month.ToString() : "0" + paymentInfo.ValidThru.Month.ToString()) + "/" + paymentInfo.ValidThru.Year.ToString(),
                    SecurityCode = paymentTransaction.SecurityCode,
                    Brand = paymentInfo.CreditCardBrand,
                    SaveCard = true
                };
                //preenche os dados pra criar o token
                cardToken = new CardToken
                {
                    CustomerName = paymentTransaction.HolderName,
                    CardNumber = paymentTransaction.CardNumber,
                    Holder = paymentTransaction.HolderName,
                    ExpirationDate = paymentInfo.ValidThru.ToString("MM/yyyy"),
                    Brand = paymentInfo.CreditCardBrand
                };

                //envia os dados pra cielo
                CardTokenReturn TokenResponseFromCielo = _credit.CreateCardToken(cardToken, salesConfiguration);
                //pega o token que veio da cielo
                paymentInfo.CreditCardEncrypted = TokenResponseFromCielo.CardToken;

                // The token from the tokenization call replaces the card number in the zero-auth
                // data below; a null token is not rejected here, only the debug entry is skipped.
                if (paymentInfo.CreditCardEncrypted != null)
                {
                    if (logService != null)
                        logService.AddToBatch(Log.CreateDebugLog("Cartão tokenizado com sucesso pela CIELO", JsonConvert.SerializeObject(paymentInfo.CreditCardEncrypted), Layers.Services));
                }

                //preenche os dados pra validar o cartão
                cardValidationInfo = new CardValidationInfo
                {
                    CardToken = paymentInfo.CreditCardEncrypted,
                    SaveCard = true,
                    Brand = paymentInfo.CreditCardBrand
                };

                //popula o json
                cieloRequest = new CieloRequest
                {
                    MerchantOrderId = paymentTransaction.ClientOrderId,
                    Payment = new PaymentRequest
                    {
                        Amount = paymentTransaction.ValueInCents,
                        Installments = 1,
                    },
                    Customer = new CustomerRequest
                    {
                        Name = user.FullName,
                        Email = user.Email,
                        Identity = user.FiscalDocument,
                        Address = new AddressRequest
                        {
                            City = address.City,
                            ZipCode = address.ZipCode,
                            Country = address.Country,
                            Number = address.HouseNumber.ToString(),
                            State = address.State,
                            Street = address.Street
                        }
                    }
                };

                // Only the exact text DebitCard selects a debit payment, which places the card
                // under DebitCard and sets Authenticate; a null or any other CardType sends a
                // credit payment.
                if (paymentTransaction.CardType != null && paymentTransaction.CardType == "DebitCard")
                {
                    cieloRequest.Payment.Type = "DebitCard";
                    cieloRequest.Payment.DebitCard = card;

                    // Exact match on the lowercase value from the normalization above, so only
                    // brands that matched ELO or ELLO are sent without authentication.
                    if (paymentInfo.CreditCardBrand == "elo")
                    {
                        cieloRequest.Payment.Authenticate = false;
                    }
                    else
                    {
                        cieloRequest.Payment.Authenticate = true;
                    }
                }
                else
                {
                    // Credit payments leave Authenticate unset here unless 3DS data is supplied
                    // below.
                    cieloRequest.Payment.Type = "CreditCard";
                    cieloRequest.Payment.CreditCard = card;
                }

                // When a Cavv is present, Authenticate is forced to true and the 3DS values are
                // attached; this overrides the elo debit choice above and applies to credit
                // payments too.
                if (paymentTransaction.Cavv != null)
                {
                    cieloRequest.Payment.Authenticate = true;
                    cieloRequest.Payment.ExternalAuthentication = new ExternalAuthentication()
                    {
                        Cavv = paymentTransaction.Cavv,
                        Xid = paymentTransaction.Xid,
                        Eci = paymentTransaction.Eci
                    };
                }

                //valida o cartão
                ValidationReturn cieloZeroAuthResult = _credit.ZeroAuth(cardValidationInfo, salesConfiguration);
                // Zero-auth validation of the token runs before any charge; only a ReturnCode of
                // exactly "00" continues, and any other code ends in CieloZeroAuthException from
                // the else branch without a charge being sent.
                if (cieloZeroAuthResult.ReturnCode == "00")
                {
                    if (logService != null)
                        logService.AddToBatch(Log.CreateDebugLog("Zero Auth foi aprovado com sucesso pela CIELO", JsonConvert.SerializeObject(cieloZeroAuthResult), Layers.Services));

                    ObjectModel op = new ObjectModel();
                    RestLogs rl = new RestLogs();

                    // The card number and security code are masked only while the request is
                    // serialized for the log. card is the same object held inside cieloRequest, so
                    // the real values have to be put back before the request is serialized again
                    // for sending.
                    string CardNum = card.CardNumber;
                    card.CardNumber = rl.MaskCreditCardNumber(card.CardNumber);

                    string SecCode = card.SecurityCode;
                    card.SecurityCode = "***";

                    // Header text used only for the log entries, built from the configured
                    // acquirer URL.
                    op.Header = salesConfiguration.AquirerUrl + "/1/sales/";
                    op.Body = JsonConvert.SerializeObject(cieloRequest);
                    // The log entry is saved with the masked body before the charge is sent;
                    // updLog at the end of this branch needs the returned id.
                    long ApcLogId = rl.saveLog(op, (int)LogType.s, 0, paymentTransaction.ApcId);

                    // Restores the real values on the shared card object; without this the
                    // acquirer would receive the masked number and the asterisks.
                    card.CardNumber = CardNum;
                    card.SecurityCode = SecCode;

                    // Drops the local copies of the real card values now that they are back on the
                    // card object.
                    CardNum = null;
                    SecCode = null;

                    // op.Body still holds the masked JSON, so the debug entry gets the masked form
                    // as well.
                    if (logService != null)
                        logService.AddToBatch(Log.CreateDebugLog("Json enviado pra cielo", op.Body, Layers.Services));

                    // The request is serialized a second time, now with the real card values, and
                    // sent; the response supplies the status, type and payment id used below.
                    CieloReturn CreditPaymentResponse = _credit.RequestCieloJson(JsonConvert.SerializeObject(cieloRequest), salesConfiguration);

                    CaptureReturn CaptureResponse = null;
                    // Both Authorized and PaymentConfirmed count as approval here, while the
                    // stored-token overloads accept only Authorized.
                    List<int> validStatus = new List<int> { (int)TransactionStatus.Authorized, (int)TransactionStatus.PaymentConfirmed };

                    if (validStatus.Contains(_credit.GetTransactionStatusCielo(CreditPaymentResponse.Payment.Status)))
                    {
                        if (logService != null)
                            logService.AddToBatch(Log.CreateDebugLog("Pagamento aprovado com sucesso pela CIELO", JsonConvert.SerializeObject(CreditPaymentResponse), Layers.Services));

                        // Debit payments are not captured, so CaptureResponse stays null and
                        // CreateTransaction takes their status from the payment response; credit
                        // payments are captured at once by PaymentId.
                        if (CreditPaymentResponse.Payment.Type != "DebitCard")
                        {
                            CaptureResponse = _credit.Capture(CreditPaymentResponse.Payment.PaymentId, salesConfiguration); //Captura o pagamento feito na Cielo
                        }
                    }
                    else
                    {
                        if (logService != null)
                            logService.AddToBatch(Log.CreateDebugLog("Pagamento reprovado pela CIELO", JsonConvert.SerializeObject(CreditPaymentResponse), Layers.Services));

                        // A status outside the approved list throws CieloTransactionException with
                        // the HTTP status code and the acquirer message; nothing is registered and
                        // the saved log entry is not updated.
                        throw new CieloTransactionException(CreditPaymentResponse.HttpStatusCode, "error", CreditPaymentResponse.Payment.ReturnMessage);
                    }

                    // The full card number, formatted with the invariant culture, is passed so
                    // CreateTransaction can mask it, since it contains no asterisk.
                    Transaction transaction = this.CreateTransaction(CreditPaymentResponse, paymentTransaction.CardNumber.ToString(CultureInfo.InvariantCulture), guidTransaction, CaptureResponse);
                    // Fields the acquirer response cannot supply are filled from the local records
                    // and the sale configuration.
                    transaction.UserId = paymentInfo.UserId;
                    transaction.PaymentInfoId = paymentInfo.Id;
                    transaction.ClientOrderId = paymentTransaction.ClientOrderId;
                    transaction.SaleClientId = salesConfiguration.SaleClientId;
                    transaction.MerchantKey = salesConfiguration.MerchantKey;
                    transaction.PaymentModeCode = GetPaymentModeCode(CreditPaymentResponse.Payment.Type);
                    // Status 'A' is assigned only on this new-card path; the stored-token
                    // overloads leave it at its default.
                    transaction.Status = 'A';

                    // Only credit responses carry a card token into CardIdInstantBuy; debit
                    // transactions keep it unset.
                    if (CreditPaymentResponse.Payment.Type == "CreditCard")
                    {
                        transaction.CardIdInstantBuy = CreditPaymentResponse.Payment.CreditCard.CardToken;
                    }

                    // Success comes from the raw response status in CreateTransaction, not from
                    // the mapped status checked above; when it is false, the requested amount
                    // replaces the amount from the response.
                    if (!transaction.Success)
                    {
                        transaction.AmmountInCents = paymentTransaction.ValueInCents;
                    }

                    // The transaction is registered before paymentTransaction is updated, so the
                    // caller only sees TransactionId and Succeeded after the register call
                    // returns.
                    _paymentRepository.RegisterTransaction(transaction);

                    paymentTransaction.TransactionId = transaction.SaleTransactionId;
                    paymentTransaction.Succeeded = transaction.Success;

                    ObjectModel op2 = new ObjectModel();
                    RestLogs rl2 = new RestLogs();
                    // The response's card number is masked before the response is logged; the
                    // transaction was already built, so this only changes what goes into the log.
                    if (CreditPaymentResponse.Payment.CreditCard != null)
                        CreditPaymentResponse.Payment.CreditCard.CardNumber = rl2.MaskCreditCardNumber(CreditPaymentResponse.Payment.CreditCard.CardNumber);
                    op2.Header = salesConfiguration.AquirerUrl + "/1/sales/";
                    op2.Body = JsonConvert.SerializeObject(CreditPaymentResponse);
                    // Completes the log entry saved before the charge, using the id saveLog
                    // returned.
                    rl2.updLog(op2, (int)LogType.s, ApcLogId, 0);
                }
                else
                {
                    if (logService != null)
                        logService.AddToBatch(Log.CreateDebugLog("Não foi possível validar o cartão", JsonConvert.SerializeObject(cieloZeroAuthResult), Layers.Services));

                    // The acquirer's zero-auth return code and message travel in the exception so
                    // the caller can report why validation failed.
                    throw new CieloZeroAuthException(cieloZeroAuthResult.ReturnCode, "error", cieloZeroAuthResult.ReturnMessage);
                }

            }
            catch (Exception ex)
            {
                // Adds the failure entry only when a log service was passed, then rethrows with
                // the original stack trace.
                if (logService != null)
                    logService.AddToBatch(Log.CreateFailureLog(string.Format("Erro ao realizar a transação na CIELO: {0}", ex.Message), ex, Layers.Services));

                throw;
            }
        }

        /// <summary>
        /// Maps the response payment type to the local mode code: only DebitCard gives Debit, and
        /// CreditCard, null or any other text gives Credit.
        /// </summary>
        public int GetPaymentModeCode(string pPaymentMode)
        {
            switch (pPaymentMode)
            {
                case "CreditCard":
                    return PaymentMode.Credit;
                case "DebitCard":
                    return PaymentMode.Debit;
                default:
                    return PaymentMode.Credit;
            }
        }

        /// <summary>
        /// Cria a solicitação de pagamento no servidor de negócio através dos parâmetros.
        /// </summary>
        /// <param name="clientSaleId">Cliente que está criando a requisição.</param>
        /// <param name="user">Usuário associado à Instant Buy Key.</param>
        /// <param name="instantBuyKey">Esta chave é utilizada para localizar as informações de pagamento do usuário.</param>
        /// <param name="securityCode">Código de segurança que consta no cartão.</param>
        /// <param name="valueInCents">Valor da transação.</param>
        /// <param name="clientOrderId">Número sequencial do pedido dentro do sistema do Adquirente.</param>
        /// <param name="logService">Serviço de log a ser utilizado pelo método.</param>
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, ILogService logService = null)
        {
            // Declared outside try so the value built inside can be returned after the catch,
            // which always rethrows.
            PaymentTransaction paymentTransaction;
            try
            {
                // A null user is rejected before any lookup; the wrapper overload passes null when
                // the caller gave no user.
                if (user == null)
                {
                    throw new NoDataFoundException("Nenhum usuário encontrado com a Instant Buy Key " + instantBuyKey);
                }

                var salesConfiguration = _configurationRepository.GetConfiguration(clientSaleId);
                // Stored payment information is found by the user's external id and the token, and
                // the first match is used.
                var paymentInformation = _paymentInformationRepository.GetPaymentInfomations(user.ExternalId, instantBuyKey).FirstOrDefault();

                if (paymentInformation == null)
                {
                    throw new NoDataFoundException("Nenhuma informação de pagamento encontrado com a Instant Buy Key " + instantBuyKey);
                }

                // Same duplicate guard as the new-card path, checked before the acquirer is
                // called.
                if (_paymentRepository.TransactionExists(clientOrderId, salesConfiguration.SaleClientId))
                {
                    throw new TransactionAlreadyExistsException(clientOrderId, clientSaleId, "Transação já cadastrada pelo cliente.");
                }

                CieloRequest cieloRequest = new CieloRequest();
                CreditCielo _credit = new CreditCielo();
                string guidTransaction = Guid.NewGuid().ToString();
                CieloReturn CreditPaymentResponse;
                CaptureReturn CaptureResponse = null;

                // The stored token stands in for the card data; only the customer name is sent,
                // always with a single installment and as a credit payment.
                cieloRequest = new CieloRequest
                {
                    MerchantOrderId = clientOrderId,
                    Payment = new PaymentRequest
                    {
                        Amount = valueInCents,
                        Installments = 1,
                        Type = "CreditCard",
                        CreditCard = new CardRequest
                        {
                            CardToken = instantBuyKey,
                        }
                    },
                    Customer = new CustomerRequest
                    {
                        Name = user.FullName
                    }
                };


                CreditPaymentResponse = _credit.RequestCieloJson(JsonConvert.SerializeObject(cieloRequest), salesConfiguration);

                // Only a mapped status of Authorized is accepted here; anything else, including
                // PaymentConfirmed, throws CieloTransactionException and nothing is registered.
                if (_credit.GetTransactionStatusCielo(CreditPaymentResponse.Payment.Status) == (int)TransactionStatus.Authorized)
                {
                    if (logService != null)
                        logService.AddToBatch(Log.CreateDebugLog("Pagamento aprovado com sucesso pela CIELO", JsonConvert.SerializeObject(CreditPaymentResponse), Layers.Services));

                    // Every accepted payment on this path is a credit payment, so it is always
                    // captured.
                    CaptureResponse = _credit.Capture(CreditPaymentResponse.Payment.PaymentId, salesConfiguration); //Captura o pagamento feito na Cielo
                }
                else
                {
                    if (logService != null)
                        logService.AddToBatch(Log.CreateDebugLog("Pagamento reprovado pela CIELO", JsonConvert.SerializeObject(CreditPaymentResponse), Layers.Services));

                    throw new CieloTransactionException(CreditPaymentResponse.HttpStatusCode, "error", CreditPaymentResponse.Payment.ReturnMessage);
                }

                // The stored masked number is passed, and CreateTransaction keeps it unchanged
                // when it already contains an asterisk.
                Transaction transaction = this.CreateTransaction(CreditPaymentResponse, paymentInformation.MaskedCreditCard, guidTransaction, CaptureResponse);
                transaction.UserId = paymentInformation.UserId;
                transaction.PaymentInfoId = paymentInformation.Id;
                transaction.ClientOrderId = clientOrderId;
                transaction.SaleClientId = salesConfiguration.SaleClientId;
                transaction.MerchantKey = salesConfiguration.MerchantKey;
                transaction.PaymentModeCode = GetPaymentModeCode(CreditPaymentResponse.Payment.Type);

                // Same amount rule as the new-card path: a false Success swaps in the requested
                // amount.
                if (!transaction.Success)
                {
                    transaction.AmmountInCents = valueInCents;
                }

                _paymentRepository.RegisterTransaction(transaction);

                // The result is rebuilt from the stored payment information plus the caller's
                // security code and amount, with the new sale transaction id.
                paymentTransaction = new PaymentTransaction()
                {
                    ClientOrderId = clientOrderId,
                    CreditCardBrand = paymentInformation.CreditCardBrand,
                    HolderName = paymentInformation.HolderName,
                    SecurityCode = securityCode,
                    ValidThru = paymentInformation.ValidThru,
                    ValueInCents = valueInCents,
                    InstantBuyKey = instantBuyKey,
                    TransactionId = transaction.SaleTransactionId
                };
            }
            catch (Exception ex)
            {
                // Logs when a log service was passed and rethrows, so the return below is reached
                // only on success.
                if (logService != null)
                    logService.AddToBatch(Log.CreateFailureLog(string.Format("Erro ao realizar a transação na CIELO: {0}", ex.Message), ex, Layers.Services));

                throw;
            }
            return paymentTransaction;
        }

        /// <summary>
        /// Cria a solicitação de pagamento no servidor de negócio através dos parâmetros.
        /// </summary>
        /// <param name="clientSaleId">Cliente que está criando a requisição.</param>
        /// <param name="user">Usuário associado à Instant Buy Key.</param>
        /// <param name="instantBuyKey">Esta chave é utilizada para localizar as informações de pagamento do usuário.</param>
        /// <param name="securityCode">Código de segurança que consta no cartão.</param>
        /// <param name="valueInCents">Valor da transação.</param> 
        /// <param name="clientOrderId">Número sequencial do pedido dentro do sistema do Adquirente.</param>
        /// <param name="logService">Serviço de log a ser utilizado pelo método.</param>
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, string Cavv, string Xid, int Eci, ILogService logService = null)
        {
            // Unlike the overload above, this one has no try block, so failures reach the caller
            // directly without a failure log entry.
            var salesConfiguration = _configurationRepository.GetConfiguration(clientSaleId);
            // user is read here without a prior check, so a null user throws at this lookup.
            var paymentInformation = _paymentInformationRepository.GetPaymentInfomations(user.ExternalId, instantBuyKey).FirstOrDefault();
            // Missing stored payment information ends the call before any duplicate check or
            // acquirer request.
            if (paymentInformation == null)
            {
                throw new NoDataFoundException("Nenhuma informação de pagamento encontrado com a Instant Buy Key " + instantBuyKey);
            }

            // Same duplicate guard, keyed on client order id and sale client.
            if (_paymentRepository.TransactionExists(clientOrderId, salesConfiguration.SaleClientId))
            {
                throw new TransactionAlreadyExistsException(clientOrderId, clientSaleId, "Transação já cadastrada pelo cliente.");
            }

            CieloRequest cieloRequest = new CieloRequest();
            CreditCielo _credit = new CreditCielo();
            string guidTransaction = Guid.NewGuid().ToString();
            CieloReturn CreditPaymentResponse;
            CaptureReturn CaptureResponse = null;

            // Same stored-token request as the overload above, plus Authenticate set to true and
            // the caller's Cavv, Xid and Eci as external authentication data.
            cieloRequest = new CieloRequest
            {
                MerchantOrderId = clientOrderId,
                Payment = new PaymentRequest
                {
                    Amount = valueInCents,
                    Installments = 1,
                    Type = "CreditCard",
                    Authenticate = true,
                    CreditCard = new CardRequest
                    {
                        CardToken = instantBuyKey,
                    },
                    ExternalAuthentication = new ExternalAuthentication
                    {
                        Cavv = Cavv,
                        Xid = Xid,
                        Eci = Eci
                    }
                },
                Customer = new CustomerRequest
                {
                    Name = user.FullName
                }
            };


            CreditPaymentResponse = _credit.RequestCieloJson(JsonConvert.SerializeObject(cieloRequest), salesConfiguration);

            // As in the other stored-token path, only Authorized is accepted and then captured;
            // any other status throws and nothing is registered.
            if (_credit.GetTransactionStatusCielo(CreditPaymentResponse.Payment.Status) == (int)TransactionStatus.Authorized)
            {
                if (logService != null)
                    logService.AddToBatch(Log.CreateDebugLog("Pagamento aprovado com sucesso pela CIELO", JsonConvert.SerializeObject(CreditPaymentResponse), Layers.Services));

                CaptureResponse = _credit.Capture(CreditPaymentResponse.Payment.PaymentId, salesConfiguration); //Captura o pagamento feito na Cielo
            }
            else
            {
                if (logService != null)
                    logService.AddToBatch(Log.CreateDebugLog("Pagamento reprovado pela CIELO", JsonConvert.SerializeObject(CreditPaymentResponse), Layers.Services));

                throw new CieloTransactionException(CreditPaymentResponse.HttpStatusCode, "error", CreditPaymentResponse.Payment.ReturnMessage);
            }

            // Post-processing matches the other stored-token overload, except that PaymentModeCode
            // is not assigned here.
            Transaction transaction = this.CreateTransaction(CreditPaymentResponse, paymentInformation.MaskedCreditCard, guidTransaction, CaptureResponse);
            transaction.UserId = paymentInformation.UserId;
            transaction.PaymentInfoId = paymentInformation.Id;
            transaction.ClientOrderId = clientOrderId;
            transaction.SaleClientId = salesConfiguration.SaleClientId;
            transaction.MerchantKey = salesConfiguration.MerchantKey;

            if (!transaction.Success)
            {
                transaction.AmmountInCents = valueInCents;
            }

            _paymentRepository.RegisterTransaction(transaction);

            // Returns the same shape as the other stored-token overload, built from stored data
            // and the caller's values.
            return new PaymentTransaction()
            {
                ClientOrderId = clientOrderId,
                CreditCardBrand = paymentInformation.CreditCardBrand,
                HolderName = paymentInformation.HolderName,
                SecurityCode = securityCode,
                ValidThru = paymentInformation.ValidThru,
                ValueInCents = valueInCents,
                InstantBuyKey = instantBuyKey,
                TransactionId = transaction.SaleTransactionId
            };
        }

        /// <summary>
        /// Cria o registro da transação dentro do Instant Buy.
        /// </summary>
        /// <param name="creditPaymentResponse">Resposta recebida da cielo da requisição realizada</param>
        /// <param name="creditCardNumber">Número do cartão que foi utilizado na transação.</param>
        /// <param name="saleTransactionId">Id da transação dentro do sistema do Instant Buy</param>
        /// <param name="pCaptureReturn">Resposta recebida da cielo da requisição realizada referente a CAPTURA</param>
        private Transaction CreateTransaction(CieloReturn creditPaymentResponse, string creditCardNumber,
                                              string saleTransactionId, CaptureReturn pCaptureReturn)
        {
            CreditCielo _credit = new CreditCielo();

            // Success is true only when the raw response status equals Authorized or
            // PendingAuthorization. A number without an asterisk keeps its first six and last four
            // characters around four asterisks, so 16 digits become a 14-character string; a
            // number shorter than ten characters repeats overlapping digits, for example "12345"
            // becomes "12345****2345".
            Transaction transaction = new Transaction
            {
                Success = creditPaymentResponse.Payment.Status == (int)TransactionStatus.Authorized || creditPaymentResponse.Payment.Status == (int)TransactionStatus.PendingAuthorization,
                SaleTransactionId = saleTransactionId,
                OrderKey = creditPaymentResponse.Payment.PaymentId,
                AmmountInCents = creditPaymentResponse.Payment.Amount,
                AuthorizedAmmountInCents = null,
                CapturedAmmountInCents = null,
                MaskedCreditCardNumber = creditCardNumber.Contains("*") ? creditCardNumber : string.Format("{0}****{1}", new string((creditCardNumber).ToCharArray().Take(6).ToArray()),
                                                 new string((creditCardNumber).ToCharArray().Reverse().Take(4).Reverse().ToArray())),
                RequestKey = creditPaymentResponse.Payment.PaymentId,
                AquirerMessage = creditPaymentResponse.Payment.ReturnMessage,
                AquirerName = "Cielo",
                AquirerReturnCode = creditPaymentResponse.Payment.ReturnCode
            };

            // Debit transactions take their status from the payment response, since no capture is
            // made for them on the new-card path.
            if (creditPaymentResponse.Payment.Type == "DebitCard")
            {
                transaction.TransactionStatusId = _credit.GetTransactionStatusCielo(creditPaymentResponse.Payment.Status);
            }

            if (pCaptureReturn != null)
            {
                // A capture response overrides the status with its ReturnCode parsed as an
                // integer: a null code gives 0 and non-numeric text throws FormatException. It
                // also supplies the authorization code and the proof of sale.
                transaction.TransactionStatusId = _credit.GetTransactionStatusCielo(Convert.ToInt32(pCaptureReturn.ReturnCode));
                transaction.AuthorizationCode = pCaptureReturn.AuthorizationCode;
                transaction.CtfNsu = pCaptureReturn.ProofOfSale;
            }

            // CapturedDate is set to the local current time for every transaction, including debit
            // and uncaptured ones.
            transaction.CapturedDate = DateTime.Now;

            // The brand is read from the card object that matches the payment type and
            // upper-cased; an empty or null brand becomes an empty string, and any other type
            // leaves it unset.
            if (creditPaymentResponse.Payment.Type == "CreditCard")
            {
                transaction.CreditCardBrand = !string.IsNullOrEmpty(creditPaymentResponse.Payment.CreditCard.Brand) ? creditPaymentResponse.Payment.CreditCard.Brand.ToUpper() : string.Empty;
            }
            else if (creditPaymentResponse.Payment.Type == "DebitCard")
            {
                transaction.CreditCardBrand = !string.IsNullOrEmpty(creditPaymentResponse.Payment.DebitCard.Brand) ? creditPaymentResponse.Payment.DebitCard.Brand.ToUpper() : string.Empty;
            }
            return transaction;
        }

        /// <summary>
        /// Método usado para cancelar uma transação na adquirente.
        /// </summary>
        /// <param name="salesClientId">Cliente de venda associado à transação a ser cancelada.</param>
        /// <param name="orderKey">Chave da transação na adquirente.</param>
        /// <param name="logService">Serviço de log a ser utilizado pelo método.</param>
        /// <returns>Objeto no formato Services.Entities.CancelTransaction. Deve-se verificar o conteúdo de StatusReturn para obter maiores detalhes do status da operação.</returns>
        public CancelTransaction Cancel(string salesClientId, string orderKey, ILogService logService)
        {
            try
            {
                // Looks the transaction up by the acquirer order key instead of by user and sale
                // transaction id.
                var payment = GetTransactionByOrderKey(orderKey);
                var salesConfiguration = _configurationRepository.GetConfiguration(salesClientId);

                // Same ownership rule as the other Cancel: a transaction belonging to another sale
                // client is reported as not found.
                if (payment == null || payment.SaleClientId != salesConfiguration.SaleClientId)
                {
                    throw new CieloTransactionCancelException("error", "Transação não encontrada.");
                }

                // Compares against Cancelado from the Services.Entities.Enums status enum, not the
                // TransactionStatus value used by the other Cancel overload.
                if (payment.TransactionStatusId == (int)Norvorio.Payment.Services.Entities.Enums.TransactionStatus.Cancelado)
                {
                    throw new CieloTransactionCancelException("error", "Transação já cancelada pelo cliente.");
                }

                CreditCielo _credit = new CreditCielo();
                // Calls Cancel on the helper rather than CancelPayment, and this overload writes
                // no RestLogs entries.
                CancelReturn cancelReturn = _credit.Cancel(orderKey, salesConfiguration);
                // The mapped status is both persisted through the extension and returned to the
                // caller in Status.
                int saleStatus = _credit.GetTransactionStatusCielo(cancelReturn.Status);
                var transaction = saleStatus.AdaptTransactionFromCancelSaleResponse(cancelReturn.ReturnMessage, payment);
                _paymentRepository.UpdateTransaction(transaction);

                // Combines the stored sale transaction id with the acquirer's cancel fields so the
                // caller can inspect the outcome.
                return new CancelTransaction
                {
                    SaleTransactionId = payment.SaleTransactionId,
                    Status = saleStatus,
                    AuthorizationCode = cancelReturn.AuthorizationCode,
                    Tid = cancelReturn.Tid,
                    ReturnMessage = cancelReturn.ReturnMessage,
                    ProofOfSale = cancelReturn.ProofOfSale,
                    ReasonCode = cancelReturn.ReasonCode
                };
            }
            catch (WebException webEx)
            {
                // Network errors become a generic exception, and this branch adds no failure log
                // entry.
                throw new Exception("Ocorreu um erro no servidor, contate o administrador do sistema...");
            }
            catch (Exception ex)
            {
                // Other failures are logged when a log service was passed and rethrown unchanged.
                if (logService != null)
                    logService.AddToBatch(Log.CreateFailureLog(string.Format("Erro ao realizar a transação na CIELO: {0}", ex.Message), ex, Layers.Services));

                throw;
            }
        }

        /// <summary>
        /// Método responsável por obter o token 3DS da CIELO.
        /// </summary>
        /// <param name="clientSaleId">Identificador do cliennte de venda.</param>
        /// <param name="pTokenModel">Model com as informações para obter o token.</param>
        public GetToken3DS GetToken(string clientSaleId, string pTokenModel)
        {
            // The configuration is read outside the try, and the token model string is passed to
            // the acquirer helper unchanged.
            var salesConfiguration = _configurationRepository.GetConfiguration(clientSaleId);

            CreditCielo _credit = new CreditCielo();
            try
            {
                return _credit.GetToken3DS(pTokenModel, salesConfiguration);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public object ValidateCard(PaymentTransaction cardInfo, string saleClientId)
        {
            // Runs zero-auth on the raw card data with SaveCard false; the acquirer result is
            // returned as object without checking ReturnCode, so the caller decides whether the
            // card passed.
            var salesConfiguration = _configurationRepository.GetConfiguration(saleClientId);

            CardValidationInfo cardValidationInfo = new CardValidationInfo();
            cardValidationInfo.CardNumber = cardInfo.CardNumber;
            cardValidationInfo.Holder = cardInfo.HolderName;
            cardValidationInfo.ExpirationDate = cardInfo.ExpirationDate;
            cardValidationInfo.SecurityCode = cardInfo.SecurityCode;
            cardValidationInfo.SaveCard = false;
            cardValidationInfo.Brand = cardInfo.CreditCardBrand;

            //valida o cartão
            CreditCielo _credit = new CreditCielo();
            return _credit.ZeroAuth(cardValidationInfo, salesConfiguration);
        }

        public object RetryCapture(Array RequestIds, string saleClientId)
        {
            // One configuration is loaded for the whole batch, so every request id is captured
            // under the same sale client.
            var salesConfiguration = _configurationRepository.GetConfiguration(saleClientId);
            RetryCaptureReport rc = new RetryCaptureReport();
            // PaymentInfoIds starts empty and gains one id for each capture counted as done.
            rc.PaymentInfoIds = new List<long>();

            // The foreach casts each array element to RequestItems, so an element of any other
            // type throws InvalidCastException.
            foreach (RequestItems ReqIt in RequestIds)
            {
                // The error row is read before capturing, but its PaymentInfoId is only used when
                // the capture counts as done.
                var PaymentErrorData = _paymentRepository.GetPaymentErrorData(ReqIt.RequestId); //passa o payment requestid pra consultar no banco a linha com ele
                CreditCielo _credit = new CreditCielo();
                // Captures are sent one at a time; an exception from any call ends the loop and
                // the report built so far is not returned.
                var captureResponse = _credit.Capture(ReqIt.RequestId, salesConfiguration); //captura com o id da solicitação

                // A capture counts as done when ReturnCode is exactly "6" or Status equals
                // PendingAuthorization; then the not-captured flag is lowered and the payment info
                // id is reported. Any other result is only counted as pending, with no repository
                // change.
                if (captureResponse.ReturnCode == "6" || captureResponse.Status == (int)TransactionStatus.PendingAuthorization)
                {
                    rc.CapturedTransactions++;
                    _paymentRepository.UpdNotCapturedTransaction(PaymentErrorData.PaymentInfoId); //abaixa a flag
                    rc.PaymentInfoIds.Add(PaymentErrorData.PaymentInfoId); // adiciona na lista pra no front terminar de fazer o processo (confirmar e enviar impressão)
                }
                else
                {
                    rc.PendingTransactions++;
                }
            }

            return rc;
        }

        public Array GetNotCapturedTransaction()
        {
            // Returns the repository's list of not-captured transactions as given; RetryCapture
            // calls UpdNotCapturedTransaction for each capture it counts as done.
            return _paymentRepository.ViewNotCapturedTransaction();
        }
    }
}
