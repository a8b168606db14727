/*
 * Exposes the instant-payment HTTP endpoints under api/instant. They look up a customer's payments
 * by instant buy key, transaction id or client order id, report chargebacks for a date range,
 * create a payment in two ways (a full request carrying user, address and card data, or a charge
 * against an already stored instant buy key), and cancel a payment. Every action except Put
 * requires the sale configuration key header and passes its first value to the services as the
 * authorizer key. Exceptions are turned into HTTP results by type. Log entries are queued in the
 * shared log service during a request and flushed in each finally block. Full and Delete also
 * write a request log row through RestLogs before any validation and update that row on their main
 * success path.
 */
using AutoMapper;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Entities.Enums;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Repositories.Entities.Enums;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Attributes;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Log = Norvorio.Payment.Logs.Entities.Log;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Interfaces;
using Newtonsoft.Json;
using Norvorio.Payment.DataAccess;
using System.Linq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Repositories;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// Every route below is relative to this prefix. For example, GetByKey answers GET
    /// api/instant/{instantBuyKey} and Full answers api/instant/full.
    /// </summary>
    [RoutePrefix("api/instant")]
    public class InstantPaymentController : BaseController
    {

        /// <summary>
        /// The services are supplied through the constructor and held for the controller's
        /// lifetime. No action reassigns them.
        /// </summary>
        private readonly IPaymentService _paymentService;
        private readonly IPaymentInformationService _paymentInformationService;
        private readonly IUserService _userService;
        private readonly IAddressService _addressService;
        /// <summary>
        /// Actions queue entries with AddToBatch and write them with BatchRegister in their finally
        /// block, so one request's entries are registered together on every exit path.
        /// </summary>
        private readonly ILogService _logService;
        /// <summary>
        /// Used only by Full and Delete, to find the consumer id recorded with the request log row.
        /// Full reads the integration mode through a separately created repository instead.
        /// </summary>
        private readonly ISaleConfigurationRepository _configurationRepository;

        public InstantPaymentController(IPaymentService paymentService, IPaymentInformationService paymentInformationService,
            IUserService userService, IAddressService addressService, ILogService logService, ISaleConfigurationRepository configurationRepository)
        {
            _paymentService = paymentService;
            _paymentInformationService = paymentInformationService;
            _userService = userService;
            _addressService = addressService;
            _logService = logService;
            _configurationRepository = configurationRepository;
        }

        #region Method: GetByKey
        /// <summary>
        /// Returns all payments that the service finds for one customer under the calling
        /// authorizer key. The customer is identified by the instant buy key in the route, and an
        /// empty result answers 404.
        /// </summary>
        [Route("{instantBuyKey}")]
        [HttpGet]
        public IHttpActionResult GetByKey(String instantBuyKey)
        {
            try
            {
                // HttpHeaders.GetValues throws when the header is absent, so presence is checked
                // first and a missing header answers 401 instead of ending in the generic 500
                // branch.
                if (!Request.Headers.Contains(Constants.SaleConfigurationKeyHeaderName))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // FirstOrDefault takes the first value when the header is repeated and yields null
                // when no value is present. The null case is the second 401 below.
                var authorizerKey = Request.Headers.GetValues(Constants.SaleConfigurationKeyHeaderName).FirstOrDefault();

                if (authorizerKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                // The user is resolved only to pick the filter passed to the service. If no user
                // matches, the method does not fail and falls back to querying by the raw key.
                var user = _userService.GetUserByInstantBuyKey(instantBuyKey);

                String externalId = null;
                String _instantBuyKey = null;

                if (user != null)
                    externalId = user.ExternalId;

                // Exactly one of the two filters is set. For a user with ExternalId "u1", the
                // query uses ("u1", null). With no user or an empty ExternalId, it uses (null,
                // instantBuyKey).
                _instantBuyKey = String.IsNullOrEmpty(externalId) ? instantBuyKey : null;

                var transactions = _paymentService.GetPayments(authorizerKey, externalId, _instantBuyKey);

                // An empty list is reported as 404 rather than as 200 with an empty array.
                if (!transactions.Any())
                {
                    return NotFound();
                }

                var response = Mapper.Map<IEnumerable<InstantPaymentResponse>>(transactions);

                return Ok(response);
            }
            catch (DataAccessException ex)
            {
                // The exception text is queued with the failure, and the
                // GetResultFromDataAccessFailure extension chooses the HTTP result returned to the
                // caller.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha de acesso a dados ao obter transações para o usuário {instantBuyKey}", ex.ToString()));
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha genérica ao  ao obter transações para o usuário { instantBuyKey}", ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                // Runs after every return, including the early 401 and 400 results, so queued
                // entries are written even when the request is rejected.
                _logService.BatchRegister();
            }

        }

        #endregion Method: GetByKey

        #region Method: GetByKeyAndTransactionId

        /// <summary>
        /// Returns a single payment of the customer identified by the instant buy key, selected by
        /// its transaction id. The service is queried with the transaction id set and the client
        /// order id left null.
        /// </summary>
        [Route("{instantBuyKey}/payments/{transactionId}")]
        [HttpGet]
        public IHttpActionResult GetByKeyAndTransactionId(String instantBuyKey, String transactionId)
        {
            try
            {
                if (!Request.Headers.Contains(Constants.SaleConfigurationKeyHeaderName))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var authorizerKey = Request.Headers.GetValues(Constants.SaleConfigurationKeyHeaderName).FirstOrDefault();

                if (authorizerKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                // Both route values are checked for blank text before any service call. A
                // whitespace-only id answers 400.
                if (String.IsNullOrWhiteSpace(transactionId))
                {
                    return BadRequest("SaleTransactionId cannot be null");
                }

                var user = _userService.GetUserByInstantBuyKey(instantBuyKey);

                String externalId = null;
                String _instantBuyKey = null;

                if (user != null)
                    externalId = user.ExternalId;

                // This uses the same filter rule as GetByKey: the user's ExternalId when one
                // exists, otherwise the raw instant buy key.
                _instantBuyKey = String.IsNullOrEmpty(externalId) ? instantBuyKey : null;

                // Arguments are authorizer key, external id, transaction id, client order id (null
                // here), instant buy key and true. The read-backs in Full and Post pass false as
                // the last argument.
                var response = Mapper.Map<InstantPaymentResponse>(_paymentService.GetPayment(authorizerKey, externalId, transactionId, null, _instantBuyKey,true));

                return Ok(response);
            }
            catch (NoDataFoundException)
            {
                // A NoDataFoundException is answered with 404 and queues no log entry, unlike the
                // other failures.
                return NotFound();
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha de acesso a dados ao obter transação {transactionId} para o usuário {instantBuyKey}", ex.ToString()));
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha genérica ao  ao obter transação {transactionId} para o usuário { instantBuyKey}", ex.ToString()));
                return InternalServerError();
            }
            finally 
            {
                // Flushes the batch queued by this request whether it ended in success, rejection
                // or failure.
                _logService.BatchRegister();
            }

        }

        #endregion Method: GetByKeyAndTransactionId

        #region Method: GetByClientNsu

        /// <summary>
        /// This is the client order counterpart of GetByKeyAndTransactionId. The payment is
        /// selected by the caller's own order id instead of the transaction id.
        /// </summary>
        [Route("{instantBuyKey}/payments/clientOrder/{clientOrderId}")]
        [HttpGet]
        public IHttpActionResult GetByClientNsu(string instantBuyKey, string clientOrderId)
        {
            try
            {
                if (!Request.Headers.Contains(Constants.SaleConfigurationKeyHeaderName))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var authorizerKey = Request.Headers.GetValues(Constants.SaleConfigurationKeyHeaderName).FirstOrDefault();

                if (authorizerKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                if (String.IsNullOrWhiteSpace(clientOrderId))
                {
                    return BadRequest("SaleTransactionId cannot be null");
                }

                var user = _userService.GetUserByInstantBuyKey(instantBuyKey);

                String externalId = null;
                String _instantBuyKey = null;

                if (user != null)
                    externalId = user.ExternalId;

                _instantBuyKey = String.IsNullOrEmpty(externalId) ? instantBuyKey : null;

                // The transaction id position is left null and clientOrderId fills the position
                // after it, so the service matches on the client order id.
                var response = Mapper.Map<InstantPaymentResponse>(_paymentService.GetPayment(authorizerKey, externalId, null, clientOrderId, _instantBuyKey,true));

                return Ok(response);
            }
            catch (NoDataFoundException)
            {
                // A payment missing for this order id answers 404 without a log entry.
                return NotFound();
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha de acesso a dados ao obter transação {clientOrderId} para o usuário {instantBuyKey}", ex.ToString()));
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha genérica ao  ao obter transação {clientOrderId} para o usuário { instantBuyKey}", ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }

        }

        #endregion Method: GetByClientNsu

        #region Method: GetChargeBack

        /// <summary>
        /// Returns the payments of a date range for the calling authorizer key. Each payment's
        /// RegistrationDate is replaced by its latest history date when it has history. Both route
        /// dates use the dd-MM-yyyy form.
        /// </summary>
        [Route("chargeback/start/{startDate}/end/{endDate}")]
        [HttpGet]
        public IHttpActionResult GetChargeBack(String startDate, String endDate)
        {
            try
            {
                if (!Request.Headers.Contains(Constants.SaleConfigurationKeyHeaderName))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Chave de cliente não informada"));
                    return Unauthorized();
                }

                var authorizerKey = Request.Headers.GetValues(Constants.SaleConfigurationKeyHeaderName).FirstOrDefault();

                if (authorizerKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Chave de cliente não informada"));
                    return Unauthorized();
                }

                DateTime _startDate;

                // The route text must match day-month-year with hyphens exactly. A month-first or
                // slash-separated value fails and answers 400 with the expected pattern.
                if (!TryParseDateParameter(startDate, out _startDate))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, $"Data inicial informada invalida. Informada: {startDate} Esperada: dd-MM-yyyy"));
                    return BadRequest("Data Inicial não é uma data valida ou não segue o padrão dd-MM-yyyy");
                }

                DateTime _endDate;

                if (!TryParseDateParameter(endDate, out _endDate))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, $"Data final informada invalida. Informada: {endDate} Esperada: dd-MM-yyyy"));
                    return BadRequest("Data Final não é uma data valida ou não segue o padrão dd-MM-yyyy");
                }

                // Only the date parts are compared, so a start equal to the end passes. An end
                // earlier than the start answers 400.
                if (_endDate.Date < _startDate.Date)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, $"Data final e inicial não compreende um periodo válido. Incial: {startDate} Final: {endDate}"));
                    return BadRequest("Data Final deve ser maior do que a Data Inicial");
                }


                // Adding 00:00:00 to the start and 23:59:59 to the end makes the window cover both
                // days in full. The service also receives several null filters, the literal "12"
                // and the authorizer key.
                var transactions = _paymentService.GetAdminPayments(_startDate.Add(TimeSpan.Parse("00:00:00")), _endDate.Add(TimeSpan.Parse("23:59:59")), null, "12", null, null, null, authorizerKey);

                // Each returned transaction triggers one history query, so the number of service
                // calls grows with the size of the result.
                foreach (var transaction in transactions)
                {
                    var historyTransactions = _paymentService.GetPaymentHistories(transaction.SaleTransactionId).ToList();

                    if (historyTransactions.Any())
                    {
                        // With history present, the reported RegistrationDate becomes the newest
                        // history entry's date. For entries at 09:00 and 15:30 on the same day,
                        // 15:30 is used. Without history, the value from the report query stays.
                        transaction.RegistrationDate = historyTransactions.OrderByDescending(x => x.RegistrationDate).First().RegistrationDate;
                    }
                }

                var response = Mapper.Map<IEnumerable<InstantPaymentResponse>>(transactions);

                // A success entry with an empty response body is queued before returning. This is
                // the only read endpoint that logs its success.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Information, "Resultado obtido com sucesso", ""));

                return Ok(response);
            }
            catch (Exception e)
            {
                // This failure is written at once through RegisterLog with the exception, instead
                // of being queued like the validation entries above.
                _logService.RegisterLog(ControllerContext.CreateFailureLogFromContext(Logs.Entities.Enums.Layers.WebService, "Falha ao obter chargebacks.", e));
                return InternalServerError();
            }
            finally {
                // The batch is registered under a freshly generated GUID, as in Full and Post.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Wraps the exact parse with the pt-BR culture. A null, empty or malformed value returns
        /// false, and the out value is always assigned.
        /// </summary>
        static Boolean TryParseDateParameter(String date, out DateTime dateTime)
        {
            try
            {
                // TryParseExact signals failure through its return value rather than by throwing.
                // With DateTimeStyles.None, no surrounding whitespace is accepted.
                return DateTime.TryParseExact(date, "dd-MM-yyyy", new CultureInfo("pt-BR"), DateTimeStyles.None, out dateTime);
            }
            catch (Exception)
            {
                // If anything is thrown, the out value is set to DateTime.MinValue and the method
                // reports failure.
                dateTime = DateTime.MinValue;
                return false;
            }
        }

        #endregion Method: GetChargeBack

        #region Method: Full

        /// <summary>
        /// Creates a payment from a full request carrying user, address and card data. It has no
        /// verb attribute, so by Web API convention it answers POST. It creates the user, address
        /// and payment information records when they are missing, includes the payment, and may
        /// store a new instant buy key. It returns 201 with a summary of the stored payment.
        /// </summary>
        [Route("full")]
        public IHttpActionResult Full([FromBody] FullPaymentModel fullPaymentModel)
        {
            // TryGetValues is used because this runs before the header check. A missing header
            // yields a null key instead of an exception, and the checks inside the try still
            // answer 401.
            var authorizerKey = Request.Headers.TryGetValues(Constants.SaleConfigurationKeyHeaderName, out var authorizerKeys) ? authorizerKeys.FirstOrDefault() : null;

            // When GetConfiguration returns null, the consumer id recorded with the request log
            // row is 0.
            var consumerId = _configurationRepository.GetConfiguration(authorizerKey)?.ConsumerId ?? 0;

            var _ObjectModel = new ObjectModel();
            var RestLog = new Norvorio.Payment.Logs.Services.RestLogs();
            // Before serializing, the card number is replaced by its masked form and the security
            // code by "***". The real values are restored right after the log row is saved. The
            // later hash and mapping need the real card number, and the log body only ever sees
            // the masked data.
            var cardnumbertemp = fullPaymentModel.PaymentInformation.CardNumber;
            fullPaymentModel.PaymentInformation.CardNumber = RestLog.MaskCreditCardNumber(fullPaymentModel.PaymentInformation.CardNumber);
            var secCode = fullPaymentModel.PaymentInformation.SecurityCode;
            fullPaymentModel.PaymentInformation.SecurityCode = "***";
            // The request log row holds the request's host header as Header and the masked JSON
            // body as Body.
            _ObjectModel.Header = Request.Headers.Host.ToString();
            _ObjectModel.Body = JsonConvert.SerializeObject(fullPaymentModel);
            // The returned row id is kept in _logID. It is later stored on the transaction as
            // ApcId and used to update the same row when the payment completes.
            long _logID = RestLog.saveLog(_ObjectModel, RestLogs.RequirerType.Applicant, consumerId, 0);
            fullPaymentModel.PaymentInformation.CardNumber = cardnumbertemp;
            fullPaymentModel.PaymentInformation.SecurityCode = secCode;
            // Clearing the temporary copies leaves the restored model as the only holder of the
            // real card values in this method.
            cardnumbertemp = null;
            secCode = null;
            try
            {
                if (!Request.Headers.Contains(Constants.SaleConfigurationKeyHeaderName))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");
                    return Unauthorized();
                }

              

                // The key was read before the try block. A header present without a value still
                // answers 401 here.
                if (authorizerKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");
                    return Unauthorized();
                }

                if (fullPaymentModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(fullPaymentModel), Logs.Entities.Enums.Layers.WebService));
                    LogWrite($"Model Não preenchido. Venda não será realizada, {JsonConvert.SerializeObject(fullPaymentModel)}");
                    return BadRequest(Messages.InvalidModel);
                }

                // ModelState holds the binding and validation result for the request body. The
                // warning logs the masked body prepared earlier, so the card data is not repeated
                // in this entry.
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", _ObjectModel.Body, Logs.Entities.Enums.Layers.WebService));
                    LogWrite($"Model inválido.Venda não será realizada {_ObjectModel.Body}");
                    return BadRequest(ModelState);
                }

                // Users are looked up per authorizer key by fiscal document. An unknown document
                // leads to a new user mapped from the request data and included under this key.
                var user = _userService.GetUserByFiscalDocument(authorizerKey, fullPaymentModel.User.FiscalDocument);


                if (user == null)
                {
                    LogWrite("Usuário null - Inclui usuário");
                    user = Mapper.Map<User>(fullPaymentModel.User);
                    _userService.Include(authorizerKey, user);
                    LogWrite("Incluiu usuário");
                }
                else
                {
                    LogWrite("Else verificação de telefone usuário");
                    // For an existing user, Ddd and PhoneNumber are filled from the request only
                    // when empty. Values already on the user are kept.
                    if (!user.Ddd.HasValue)
                    {
                        user.Ddd = fullPaymentModel.User.Ddd;
                    }

                    if (!user.PhoneNumber.HasValue)
                    {
                        user.PhoneNumber = fullPaymentModel.User.PhoneNumber;
                    }
                }

                // Addresses are matched by the user's ExternalId and zip code, so a zip code not
                // yet stored for this user adds a new address.
                var address = _addressService.GetAddressByZipCode(user.ExternalId, fullPaymentModel.Address.ZipCode);

                if (address == null)
                {
                    LogWrite("Endereço null - Insere endereço");
                    address = Mapper.Map<Address>(fullPaymentModel.Address);
                    // An AddressType of 'C' maps to Business. Any other character maps to Home.
                    address.Type = fullPaymentModel.Address.AddressType == 'C' ? AddressType.Business : AddressType.Home;
                    _addressService.Include(user.ExternalId, address);
                    LogWrite("Endereço incluido");
                }

                // The card number is converted to a 64-bit integer and turned into a salted hash.
                // A card number containing anything but digits makes Convert.ToInt64 throw, which
                // ends in the generic 500 branch.
                var validationHash = PaymentTransactionExtension.GetSaltHash(Convert.ToInt64(fullPaymentModel.PaymentInformation.CardNumber));

                // A stored payment information record counts as the same card when its
                // EvaluationData equals this hash. The first match is used.
                var paymentInformation = _paymentInformationService
                    .GetPaymentInformations(user.ExternalId)
                    .FirstOrDefault(infomation => infomation.EvaluationData == validationHash);

                // The transaction is mapped from the request's payment section. It is needed both
                // to build a new payment information record and for the Include call below.
                var paymentTransaction = Mapper.Map<PaymentTransaction>(fullPaymentModel.PaymentInformation);

                // A new payment information record is built from the mapped transaction and saved
                // only when no stored record matched the hash. A repeated card reuses its existing
                // record.
                if (paymentInformation == null)
                {
                    LogWrite("PaymentInformation null - Insere PaymentInformation");
                    paymentInformation = paymentTransaction.AdaptPaymentInformationFromSaleResponse();
                    _paymentInformationService.AddPaymentInfortmation(user.ExternalId, paymentInformation);
                    LogWrite("PaymentInformation Incluido");
                }


                // With logVerbose set to "1", the start entry is built from the controller
                // context. Any other value, including a missing setting, uses a plain information
                // log with an empty detail. Both name the card type, which defaults to
                // "CreditCard" when null.
                if (ConfigurationManager.AppSettings["logVerbose"] == "1")
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Information
                    , $"Iniciando solicitação de {paymentTransaction.CardType ?? "CreditCard"} pela autorizadora {authorizerKey} para o usuário documento {fullPaymentModel.User.FiscalDocument}"));

                    LogWrite($"Iniciando solicitação de {paymentTransaction.CardType ?? "CreditCard"} pela autorizadora {authorizerKey} para o usuário documento {fullPaymentModel.User.FiscalDocument}");
                }
                else
                {
                    _logService.AddToBatch(Log.CreateInformationLog($"Iniciando solicitação de {paymentTransaction.CardType ?? "CreditCard"} pela autorizadora {authorizerKey} para o usuário documento {fullPaymentModel.User.FiscalDocument}","", Logs.Entities.Enums.Layers.WebService));

                    LogWrite($"Iniciando solicitação de {paymentTransaction.CardType ?? "CreditCard"} pela autorizadora {authorizerKey} para o usuário documento {fullPaymentModel.User.FiscalDocument}");
                }
               
                // The integration mode is the text before the first '|' in the sale
                // configuration's Description for this authorizer key.
                var integrationMode = new SaleConfigurationRepository().GetConfiguration(authorizerKey).Description.Split('|').FirstOrDefault();
                               integrationMode = integrationMode ?? ConfigurationManager.AppSettings["integrationMode"] ?? string.Empty;
                // Lowercasing makes the mode comparisons below ignore case. A Description of
                // "AbC|rest" gives "abc".
                integrationMode = integrationMode.ToLower();

                LogWrite($"IntegrationMode {integrationMode}");
                // The instant buy key for this user, address and payment information comes from
                // the payment information service. It is set on the transaction, together with the
                // request log id in ApcId, before Include runs.
                var instantBuyKey = _paymentInformationService.GetUserInstantKey(user, address, paymentInformation);
                LogWrite($"GetUserInstantKey {instantBuyKey}");
                paymentTransaction.InstantBuyKey = instantBuyKey;
                paymentTransaction.ApcId = _logID;

                LogWrite("IncludePayment -> ");

                // Include is handed the same log service instance whose batch is flushed in
                // finally. Any exception from it goes to the typed catch blocks below.
                _paymentService.Include(authorizerKey, user, address, paymentInformation, paymentTransaction, _logService);

                // The included transaction is mapped to PaymentModel to obtain the TransactionId
                // and ClientOrderId used for the read-back and the response.
                var result = Mapper.Map<PaymentModel>(paymentTransaction);


                LogWrite($"Transação finalizada com sucesso.");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Information, "Transação finalizada com sucesso.", JsonConvert.SerializeObject(result)));
                LogWrite($"Transação finalizada com sucesso. - Resultado do include  - {JsonConvert.SerializeObject(result)}");
                // The payment is read back by TransactionId to obtain the fields the response
                // needs, such as SaleTransactionId, status, order key, NSU and the card id
                // returned for instant buy.
                var model = _paymentService.GetPayment(authorizerKey, user.ExternalId, result.TransactionId, null, null,false);
                LogWrite($"GetPayment Parameters: {authorizerKey}, {user.ExternalId}, {result.TransactionId}");
                // The changed flag is "0" unless the block below stores a returned card id as a
                // new instant buy key.
                var changed = "0";
                //Tratamento Cielo, Stone e Mundipagg 
                try
                {
                    // Two of the modes always store the returned card id. The third stores it only
                    // when that id differs from the instant buy key set on the transaction. Any
                    // other mode leaves changed at "0".
                    if (integrationMode == "mundipagg" || integrationMode == "stone" ||
                        (integrationMode == "cielo" && model.CardIdInstantBuy != paymentTransaction.InstantBuyKey))
                    {
                        LogWrite($"Entrou na verificação de integrationMode {integrationMode} - CardIfInstantBuy {model.CardIdInstantBuy}");
                        // The lookup by the returned card id only decides whether an extra local
                        // log line is written. AddInstantBuy runs in either case.
                        var userInstant = _userService.GetUserByInstantBuyKey(model.CardIdInstantBuy);
                        if (userInstant == null)
                        {
                            LogWrite($"UserInstantNull - Adiciona InstantBuyKey");
                        }

                        // The returned card id is stored as an instant buy key for this user,
                        // address and payment information. The changed flag becomes "1", and both
                        // the response and the request log report it.
                        _paymentInformationService.AddInstantBuy(user, address, paymentInformation, model.CardIdInstantBuy);
                        LogWrite($"Adicionou");
                        changed = "1";
                    }
                }
                catch (Exception e)
                {
                    // A failure while storing the new key is only written to the local log. The
                    // payment is already included, so the request still answers 201 and changed
                    // stays "0".
                    LogWrite($"Caiu no Catch - Exception: {e.Message}");
                }

                // The request log row saved at the start is updated with the Location path as
                // Header and a " / "-separated summary of the read-back fields and the changed
                // flag as Body.
                var ObjectModel_post = new ObjectModel();
                ObjectModel_post.Header = $"api/users/{user.ExternalId}/payments/{paymentTransaction.TransactionId}";
                ObjectModel_post.Body = result.ClientOrderId + " / " + model.SaleTransactionId + " / " + model.TransactionStatusId + " / " + model.RegistrationDate +
                    " / " + model.OrderKey + " / " + model.CtfNsu + " / " + model.CardIdInstantBuy + " / " + changed  + " / " + changed + " / " + model.PaymentModeCode;
                RestLog.updLog(ObjectModel_post, RestLogs.RequirerType.Applicant, 0, _logID);

                LogWrite("Processado com sucesso.");
                // The 201 Location points to the user's payment resource. The body combines the
                // caller's ClientOrderId with the fields read back from the stored payment.
                return Created($"api/users/{user.ExternalId}/payments/{paymentTransaction.TransactionId}",
                    new InstantPaymentResponse
                    {
                        ClientOrderId = result.ClientOrderId,
                        SaleTransactionId = model.SaleTransactionId,
                        TransactionStatusId = model.TransactionStatusId,
                        RegistrationDate = model.RegistrationDate,
                        OrderKey = model.OrderKey,
                        CtfNsu = model.CtfNsu,
                        InstantBuyKey = model.CardIdInstantBuy,
                        InstantBuyKeyChanged = changed,
                        PaymentModeCode = model.PaymentModeCode
                    });
            }
            catch (TransactionAlreadyExistsException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Transação com ID já cadastrado para o adquirente {exception.SaleClientKey}", exception.ToString()));
                LogWrite($"TransactionAlreadyExistsException - {exception.Message}");
                // A duplicate transaction id answers 409 Conflict with the exception message. Post
                // answers 400 for the same exception.
                return Content(HttpStatusCode.Conflict, exception.Message);
            }
            catch (NoDataFoundException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha ao encontrar informações vinculadas a transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", exception.ToString()));
                LogWrite($"NoDataFoundException - {exception.Message}");
                // Missing linked data during the sale is a client error here and answers 400. The
                // read endpoints answer 404 for the same exception.
                return BadRequest(exception.Message);
            }
            catch (StoneTransactionException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha {exception.Category} ao realizar transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", exception.ToString()));

                // Without structured error data, only the exception message is returned in the
                // 400.
                if (exception.Error == null)
                {
                    return BadRequest(exception.Message);
                }

                var modelState = new ModelStateDictionary();

                // Each error item becomes a model state entry keyed by its ErrorField, so the 400
                // body lists the gateway's errors per field.
                foreach (var errorItem in exception.Error.ErrorItems)
                {
                    modelState.Add(errorItem.ErrorField, new ModelState { Errors = { errorItem.Description } });
                }
                LogWrite($"StoneTransactionException - {exception.Message}");
                return BadRequest(modelState);
            }
            catch (DataAccessException dataAccessException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha de acesso a dados ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", dataAccessException.ToString()));
                LogWrite($"DataAccessException - {dataAccessException.Message}");
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (CieloTransactionException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha {exception.Category} ao realizar transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", exception.ToString()));

                if (exception.Error == null)
                {
                    return BadRequest(exception.Message);
                }

                // The second gateway exception uses the same per-field model state mapping as the
                // first.
                var modelState = new ModelStateDictionary();

                foreach (var errorItem in exception.Error.ErrorItems)
                {
                    modelState.Add(errorItem.ErrorField, new ModelState { Errors = { errorItem.Description } });
                }
                LogWrite($"CieloTransactionException - {exception.Message}");
                return BadRequest(modelState);
            }
            catch (Exception exception)
            {
                // Any other failure, including conversion errors on the card number, answers 500
                // after being logged both locally and in the batch.
                LogWrite($"Falha genérica - {exception.Message}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha genérica ao  ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", exception.ToString()));
                return InternalServerError();
            }
            finally 
            {
                LogWrite($"Entrou no Finally");
                // Queued entries are registered under a new GUID on every exit path, including the
                // early 401 and 400 returns.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }
        
        #endregion Method: Full

        #region Method: Post

        /// <summary>
        /// Charges an amount against an instant buy key already stored for a user. The request
        /// needs no card or address data. It answers 201 with the stored payment's fields and the
        /// instant buy key that now applies.
        /// </summary>
        [Route("")]
        [HttpPost]
        public IHttpActionResult Post([FromBody]InstantPaymentModel instantPaymentModel)
        {
            try
            {
                if (!Request.Headers.Contains(Constants.SaleConfigurationKeyHeaderName))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var authorizerKey = Request.Headers.GetValues(Constants.SaleConfigurationKeyHeaderName).FirstOrDefault();

                if (authorizerKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // A body that failed to bind arrives as null and answers 400 before any field is
                // read, so the catch blocks below can safely use the model.
                if (instantPaymentModel == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Modelo vazio na transação"));
                    return BadRequest(Messages.InvalidModel);
                }

                // The start entry is queued before model validation, so an invalid request still
                // leaves a record of the attempt.
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Information, $"Iniciando solicitação de crédito pela autorizadora {authorizerKey} para o usuário {instantPaymentModel.InstantKey}"));
                
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(instantPaymentModel), Logs.Entities.Enums.Layers.WebService));
                    return BadRequest(ModelState);
                }

                // The user must already own the instant buy key. An unknown key throws
                // UserNotFoundException, and the matching catch answers 400 with its message.
                var user = _userService.GetUserByInstantBuyKey(instantPaymentModel.InstantKey);

                if (user == null)
                {
                    throw new UserNotFoundException("Usuário não encontrado, token inválido.");
                }
                // The service receives the key, the caller's ClientOrderId and ValueInCents. The
                // result is mapped only to obtain TransactionId and ClientOrderId for the
                // read-back and the response.
                var model = _paymentService.Include(authorizerKey, instantPaymentModel.InstantKey, instantPaymentModel.ClientOrderId, instantPaymentModel.ValueInCents,_logService, user);
                var result = Mapper.Map<PaymentModel>(model);

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Information, "Transação finalizada com sucesso.", JsonConvert.SerializeObject(result)));

                // The stored payment is read back by TransactionId to fill the response and to
                // compare its card id with the key that was charged.
                var transactionModel = _paymentService.GetPayment(authorizerKey, user.ExternalId, result.TransactionId, null, null,false);

                var changed = "0";

                try
                {
                    // Here the mode comes only from the integrationMode app setting and is
                    // compared without lowercasing, so the setting must match one of the three
                    // strings exactly as written.
                    var integrationMode = ConfigurationManager.AppSettings["integrationMode"] ?? string.Empty;

                    if (integrationMode == "mundipagg" || integrationMode == "stone" || integrationMode == "cielo")
                    {
                        // A new key is stored only when the returned card id differs from the key
                        // the caller charged.
                        if (instantPaymentModel.InstantKey != transactionModel.CardIdInstantBuy)
                        {
                            // The first stored address and the first payment information tied to
                            // the old key are reused to register the new key. FirstOrDefault
                            // yields null when none exist.
                            var address = _addressService.GetAddresses(user.ExternalId).FirstOrDefault();
                            var paymentInformation = _paymentInformationService.GetPaymentInformations(user.ExternalId, instantPaymentModel.InstantKey).FirstOrDefault();
                            _paymentInformationService.AddInstantBuy(user, address, paymentInformation, transactionModel.CardIdInstantBuy);
                            // Replacing the key on the model makes the response carry the new key.
                            // Otherwise it echoes the key the caller sent.
                            instantPaymentModel.InstantKey = transactionModel.CardIdInstantBuy;
                            changed = "1";
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure while storing the new key is queued as an error, but the charge
                    // already succeeded, so the response is still 201.
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, "Falha ao gravar a nova chave de compra instantânea", e.ToString()));
                }

                // The Location path uses SaleTransactionId, while Full builds its Location from
                // TransactionId.
                return Created($"api/users/{user.ExternalId}/payments/{transactionModel.SaleTransactionId}",
                    new InstantPaymentResponse
                    {
                        ClientOrderId = result.ClientOrderId,
                        SaleTransactionId = transactionModel.SaleTransactionId,
                        TransactionStatusId = transactionModel.TransactionStatusId,
                        RegistrationDate = transactionModel.RegistrationDate,
                        OrderKey = transactionModel.OrderKey,
                        CtfNsu = transactionModel.CtfNsu,
                        InstantBuyKey = instantPaymentModel.InstantKey,
                        InstantBuyKeyChanged = changed,
                        PaymentModeCode = transactionModel.PaymentModeCode
                    });
            }
            catch (TransactionAlreadyExistsException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Transação com ID já cadastrado para o adquirente {exception.SaleClientKey}", exception.ToString()));
                // A duplicate transaction answers 400 here, not 409 as in Full.
                return BadRequest(exception.Message);
            }
            catch (UserNotFoundException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Usuário não encontrado com o instantbuykey {instantPaymentModel.InstantKey}", exception.ToString()));
                return BadRequest(exception.Message);
            }
            catch (NoDataFoundException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha ao encontrar informações vinculadas a transação para o usuário {instantPaymentModel.InstantKey}", exception.ToString()));
                return BadRequest(exception.Message);
            }
            catch (StoneTransactionException exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha {exception.Category} ao realizar transação para o usuário {instantPaymentModel.InstantKey}", exception.ToString()));

                if (exception.Error == null)
                {
                    return BadRequest(exception.Message);
                }

                var modelState = new ModelStateDictionary();

                foreach (var errorItem in exception.Error.ErrorItems)
                {
                    modelState.Add(errorItem.ErrorField, new ModelState { Errors = { errorItem.Description } });
                }

                return BadRequest(modelState);
            }
            catch (CieloTransactionException exception)
            {
                // This gateway exception returns only its message, without the per-field model
                // state mapping used in Full.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha ao realizar transação com a cielo para o usuário {instantPaymentModel.InstantKey}", exception.ToString()));
                return BadRequest(exception.Message);
            }
            catch (DataAccessException dataAccessException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha de acesso a dados ao obter transação para o usuário {instantPaymentModel.InstantKey}", dataAccessException.ToString()));
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha genérica ao  ao obter transação para o usuário {instantPaymentModel.InstantKey}", exception.ToString()));
                return InternalServerError();
            }
            finally 
            {
                // Registers the queued entries under a new GUID after every outcome.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        #endregion Method: Post
        
        #region Method: Put

        /// <summary>
        /// This action always answers 501 Not Implemented. The id and body are bound but never
        /// read.
        /// </summary>
        [Route("")]
        [HttpPut]
        public IHttpActionResult Put(String id, [FromBody] FullPaymentModel fullPaymentModel)
        {
            return StatusCode(HttpStatusCode.NotImplemented);
        }

        #endregion Method: Put
        #region Method: Delete

        /// <summary>
        /// Cancels a payment identified by transactionId. It has no verb attribute, and by Web API
        /// convention the Delete name maps it to HTTP DELETE. A request log row with a fixed body
        /// is written before any validation.
        /// </summary>
        [Route("{instantBuyKey}/payments/{transactionId}")]
        public IHttpActionResult Delete(string instantBuyKey, string transactionId)
        {
            // The key is read without throwing because the request log row needs a consumer id
            // before the header checks run. The checks still answer 401 when the key is missing.
            var authorizerKey = Request.Headers.TryGetValues(Constants.SaleConfigurationKeyHeaderName, out var authorizerKeys) ? authorizerKeys.FirstOrDefault() : null;

            var consumerId = _configurationRepository.GetConfiguration(authorizerKey)?.ConsumerId ?? 0;

            var _ObjectModel = new ObjectModel();
            var RestLog = new Norvorio.Payment.Logs.Services.RestLogs();
            _ObjectModel.Header = Request.Headers.Host.ToString();
            _ObjectModel.Body = "Endpoint de Cancelamento";
            // The row id is passed to Cancel and used to update the same row once the cancellation
            // succeeds.
            long _logID = RestLog.saveLog(_ObjectModel, RestLogs.RequirerType.Applicant, consumerId, 0);
            try
            {
                if (!Request.Headers.Contains(Constants.SaleConfigurationKeyHeaderName))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

               

                if (authorizerKey == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Unauthorized, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // instantBuyKey is only validated and used in log text. It is passed to neither
                // the repository lookup nor Cancel.
                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                if (String.IsNullOrWhiteSpace(transactionId))
                {
                    return BadRequest("SaleTransactionId cannot be null");
                }
                LogWrite($"Iniciando solicitação de cancelamento de crédito pela autorizadora {authorizerKey} para o orderkey {transactionId}");
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Information, $"Iniciando solicitação de cancelamento de crédito pela autorizadora {authorizerKey} para o orderkey {transactionId}"));
                                
                // The payment is read through a newly created PaymentRepository by transactionId
                // alone, so the authorizer key does not narrow this lookup. A missing payment
                // answers 404.
                var payment = new PaymentRepository().GetPayment(transactionId);

                if (payment == null)
                {
                    return NotFound();
                }

                // A locked payment answers 202 Accepted without calling Cancel and without
                // updating the request log row.
                if (payment.IsLocked)
                {
                    return StatusCode(HttpStatusCode.Accepted);
                }

                // Cancel receives the authorizer key, the transaction id and the request log id. A
                // cancellation failure surfaces as one of the exceptions caught below.
                _paymentService.Cancel(authorizerKey, null, transactionId, _logID, null);

                LogWrite($"Iniciando solicitação de cancelamento de crédito pela autorizadora {authorizerKey} para o orderkey {transactionId}");
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.WebService, Logs.Entities.Enums.Categories.Information, $"Realizado o cancelamento para a transação de id: {transactionId}"));
                var ObjectModel = new ObjectModel();
                ObjectModel.Header = Request.Headers.Host.ToString();
                ObjectModel.Body = HttpStatusCode.Accepted.ToString();

                // The request log row is updated with the host header and the text "Accepted"
                // before the 202 is returned.
                RestLog.updLog(ObjectModel, RestLogs.RequirerType.Applicant, 0, _logID);

                return StatusCode(HttpStatusCode.Accepted);
            }
            catch (DataAccessException dataAccessException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha de acesso a dados ao obter transação {transactionId} para o usuário {instantBuyKey}", dataAccessException.ToString()));
                return this.GetResultFromDataAccessFailure(dataAccessException);
            }

            catch (CieloTransactionCancelException exception)
            {
                // A cancellation refused by the gateway answers 400 with the exception message.
                // Only the message, not the full exception text, is logged.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha genérica ao cancelar transação {transactionId} para o usuário {instantBuyKey}", exception.Message));

                return BadRequest(exception.Message);
            }

            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Service, Logs.Entities.Enums.Categories.Error, $"Falha genérica ao obter transação {transactionId} para o usuário {instantBuyKey}", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                // Unlike Full, Post and GetChargeBack, the queued entries here are registered
                // without a generated identifier.
                _logService.BatchRegister();
            }
        }

        #endregion Method: Delete
    }
}
