/*
 * Exposes HTTP endpoints that look up, create and cancel payments for callers identified by the
 * Norvorio-Payment-Client request header. Every action first requires that header and uses its
 * first value as the client key passed to the user, address, payment-information and payment
 * services. Lookups resolve a user from an instant-buy key and read payments through the payment
 * service. The full and safetypay POST actions reuse or create the user and address (full also
 * resolves stored card data), record the payment, and then reread it from the database to build a
 * 201 response. Log entries are queued with AddToBatch and flushed by BatchRegister in each
 * action's finally block, so they are written whether the action returns normally, returns early
 * or fails.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using AutoMapper;
using Newtonsoft.Json;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Entities.Enums;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Properties;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// All routes below are relative to this prefix; for example, the chargeback action answers GET
    /// api/mundipagg/instant/chargeback/start/{startDate}/end/{endDate}.
    /// </summary>
    [RoutePrefix("api/mundipagg/instant")]
    public class MundiPaggController : BaseController
    {
        /// <summary>
        /// The five services are supplied through the constructor and never reassigned. Every
        /// action uses _logService both to queue entries and to flush them in its finally block.
        /// </summary>
        private readonly IPaymentService _paymentService;
        private readonly IPaymentInformationService _paymentInformationService;
        private readonly IUserService _userService;
        private readonly IAddressService _addressService;
        private readonly ILogService _logService;

        /// <summary>
        /// Only stores the injected services; no call is made here, so the order in which actions
        /// run does not depend on construction.
        /// </summary>
        public MundiPaggController(IPaymentService paymentService, IPaymentInformationService paymentInformationService, IUserService userService, IAddressService addressService, ILogService logService)
        {
            _paymentService = paymentService;
            _paymentInformationService = paymentInformationService;
            _userService = userService;
            _addressService = addressService;
            _logService = logService;
        }

        /// <summary>
        /// Returns every payment of the user who owns the instant-buy key, as seen by the calling
        /// client.
        /// </summary>
        [Route("{instantBuyKey}"), HttpGet]
        public IHttpActionResult GetByKey(string instantBuyKey)
        {
            try
            {
                // Presence of this header is the only check made here on the caller. Its first
                // value becomes the client key that scopes the payment lookup. A missing header
                // queues an information log and yields 401.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // GetValues returns every value of the header and FirstOrDefault takes the first,
                // so a request that repeats the header is served for the first client only. An
                // empty value list gives null, which the next check answers with 401.
                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // Whitespace-only keys are refused as well as empty ones, with 400 and no log
                // entry.
                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                // The instant-buy key only identifies the user. An unknown key is answered with
                // 400 rather than 404, and the payment service receives the user's ExternalId, not
                // the key.
                var user = _userService.GetUserByInstantBuyKey(instantBuyKey);

                if (user == null)
                {
                    return BadRequest($"Usuário com a chave {instantBuyKey} não foi encontrado.");
                }

                // An empty list for a known user returns 404. Otherwise every payment is mapped to
                // InstantPaymentResponse through AutoMapper's static Mapper and sent with 200.
                var payments = _paymentService.GetPayments(client, user.ExternalId);

                if (!payments.Any())
                {
                    return NotFound();
                }

                var response = Mapper.Map<IEnumerable<InstantPaymentResponse>>(payments);

                return Ok(response);
            }
            catch (DataAccessException dataException)
            {
                // After the exception text is queued, the GetResultFromDataAccessFailure extension
                // chooses the response for data-access failures. Any other exception reaches the
                // next handler and becomes a bare 500 with no exception in the body.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha de acesso a dados ao obter transações para o usuário {instantBuyKey}", dataException.ToString()));
                return this.GetResultFromDataAccessFailure(dataException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha genérica ao  ao obter transações para o usuário {instantBuyKey}", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                // Runs on every exit path, including the early 401 and 400 returns, so the entries
                // queued above are flushed once per request.
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Returns a single payment of the instant-buy key's user, selected by its transaction id.
        /// </summary>
        [Route("{instantBuyKey}/payments/{transactionId}"), HttpGet]
        public IHttpActionResult GetByKeyAndTransactionId(string instantBuyKey, string transactionId)
        {
            try
            {
                // Same header gate as GetByKey: without Norvorio-Payment-Client the request is
                // refused with 401.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                // Both route values are checked before any service call, so a blank transaction id
                // never reaches the user lookup.
                if (String.IsNullOrWhiteSpace(transactionId))
                {
                    return BadRequest("SaleTransactionId cannot be null");
                }

                var user = _userService.GetUserByInstantBuyKey(instantBuyKey);

                if (user == null)
                {
                    return BadRequest($"Usuário com a chave {instantBuyKey} não foi encontrado.");
                }

                // The transaction id goes in the third argument and the client order id slot is
                // null, the reverse of GetByClientNsu. No not-found check follows, so whatever
                // GetPayment returns is mapped and sent with 200.
                var response = Mapper.Map<InstantPaymentResponse>(_paymentService.GetPayment(client, user.ExternalId, transactionId,null,null, true));

                return Ok(response);
            }
            catch (DataAccessException dataException)
            {
                // The log names both the transaction id and the key so a failed lookup can be
                // traced to the request that caused it.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha de acesso a dados ao obter transação {transactionId} para o usuário {instantBuyKey}", dataException.ToString()));
                return this.GetResultFromDataAccessFailure(dataException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha genérica ao  ao obter transação {transactionId} para o usuário {instantBuyKey}", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                // Flushes without an argument, like GetByKey and Delete. The POST and chargeback
                // actions instead pass a newly generated GUID string.
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Returns a single payment of the instant-buy key's user, selected by the caller's own
        /// client order id instead of the transaction id.
        /// </summary>
        [Route("{instantBuyKey}/payments/clientOrder/{clientOrderId}"), HttpGet]
        public IHttpActionResult GetByClientNsu(string instantBuyKey, string clientOrderId)
        {
            try
            {
                // Same header gate as the other actions; a missing or empty header ends the
                // request with 401.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                // A blank client order id is refused with 400 before the user lookup runs.
                if (String.IsNullOrWhiteSpace(clientOrderId))
                {
                    return BadRequest("SaleTransactionId cannot be null");
                }

                var user = _userService.GetUserByInstantBuyKey(instantBuyKey);

                if (user == null)
                {
                    return BadRequest($"Usuário com a chave {instantBuyKey} não foi encontrado.");
                }

                // The client order id goes in the fourth argument and the transaction id slot is
                // null, so the payment is requested by the caller's order reference. The remaining
                // arguments match GetByKeyAndTransactionId.
                var response = Mapper.Map<InstantPaymentResponse>(_paymentService.GetPayment(client, user.ExternalId, null, clientOrderId, null, true));

                return Ok(response);
            }
            catch (DataAccessException dataException)
            {
                // A data-access failure is logged with the order id in the place where the other
                // lookups put the transaction id.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha de acesso a dados ao obter transação {clientOrderId} para o usuário {instantBuyKey}", dataException.ToString()));
                return this.GetResultFromDataAccessFailure(dataException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha genérica ao  ao obter transação {clientOrderId} para o usuário {instantBuyKey}", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        /// <summary>
        /// Lists the calling client's payments within a date range for chargeback reporting. Each
        /// payment carries the date of its most recent history entry.
        /// </summary>
        [Route("chargeback/start/{startDate}/end/{endDate}"), HttpGet]
        public IHttpActionResult GetChargeBack(string startDate, string endDate)
        {
            try
            {
                // The log message differs here, but the outcome is the same 401 as in the other
                // actions.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Chave de cliente não informada"));
                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Chave de cliente não informada"));
                    return Unauthorized();
                }

                DateTime startDateTo;

                // Both dates must match dd-MM-yyyy exactly. The start date is parsed and checked
                // first; a failure logs the received text and returns 400 before the end date is
                // parsed.
                if (!TryParseDateParameter(startDate, out startDateTo))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, $"Data inicial informada invalida. Informada: {startDate} Esperada: dd-MM-yyyy"));
                    return BadRequest("Data Inicial não é uma data valida ou não segue o padrão dd-MM-yyyy");
                }

                DateTime endDateTo;

                if (!TryParseDateParameter(endDate, out endDateTo))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, $"Data final informada invalida. Informada: {endDate} Esperada: dd-MM-yyyy"));
                    return BadRequest("Data Final não é uma data valida ou não segue o padrão dd-MM-yyyy");
                }

                // Only the calendar parts are compared, and only an end strictly earlier than the
                // start is rejected. Equal start and end dates therefore form a valid one-day
                // window.
                if (endDateTo.Date < startDateTo.Date)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, $"Data final e inicial não compreende um periodo válido. Incial: {startDate} Final: {endDate}"));
                    return BadRequest("Data Final deve ser maior do que a Data Inicial");
                }

                // The window runs from the start day at 00:00:00 to the end day at 23:59:59, so
                // equal dates cover that whole day. The other arguments are fixed literals or
                // null, with the client key last.
                var payments = _paymentService.GetAdminPayments(startDateTo.Add(TimeSpan.Parse("00:00:00")), endDateTo.Add(TimeSpan.Parse("23:59:59")), null,"12", null, null, null, client);

                // Each payment's RegistrationDate is replaced by the newest RegistrationDate among
                // its histories. For example, entries from days 1, 3 and 2 leave day 3. Payments
                // with no history keep their own date. This costs one history query per payment.
                foreach (var transaction in payments)
                {
                    var histories = _paymentService.GetPaymentHistories(transaction.SaleTransactionId).ToList();

                    if (histories.Any())
                    {
                        transaction.RegistrationDate = histories.OrderByDescending(transactionHistory => transactionHistory.RegistrationDate).First().RegistrationDate;
                    }
                }

                // Mapping happens after the loop so the response carries the overwritten dates.
                var response = Mapper.Map<IEnumerable<InstantPaymentResponse>>(payments);

                // The success entry has an empty response detail; only the message marks that the
                // list was produced.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.Webservice, Categories.Success, "Resultado obtido com sucesso", ""));

                return Ok(response);
            }
            catch (Exception exception)
            {
                // Every failure, data-access ones included, lands in this single handler. Its log
                // goes through RegisterLog directly instead of the batch, and the caller gets a
                // bare 500.
                _logService.RegisterLog(ControllerContext.CreateFailureLogFromContext(Layers.Webservice, "Falha ao obter chargebacks.", exception));
                return InternalServerError();
            }
            finally
            {
                // Flushes with a new GUID string; this runs after the immediate failure log too.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Parses a route date in the exact form dd-MM-yyyy with pt-BR culture: two-digit day and
        /// month, four-digit year, separated by hyphens. A day written without its leading zero
        /// fails. TryParseExact returns false for null or mismatched text and sets the out value to
        /// DateTime.MinValue. The catch gives the same false and MinValue if anything throws, for
        /// example if the pt-BR culture cannot be created.
        /// </summary>
        private static bool TryParseDateParameter(string date, out DateTime dateTime)
        {
            try
            {
                return DateTime.TryParseExact(date, "dd-MM-yyyy", new CultureInfo("pt-BR"), DateTimeStyles.None, out dateTime);
            }
            catch (Exception)
            {
                dateTime = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Records a card payment from a full request body holding user, address and card data. It
        /// creates whatever user, address or stored card is not already known and returns 201 only
        /// for a confirmed payment.
        /// </summary>
        [Route("full"), HttpPost]
        public IHttpActionResult Full([FromBody] FullPaymentModel fullPaymentModel)
        {
            try
            {
                // Same header gate as the other actions; a missing or empty header ends the
                // request with 401.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // A missing body is logged with its serialized form, which JsonConvert writes as
                // "null", and refused with 400 before ModelState is read.
                if (fullPaymentModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(fullPaymentModel), Layers.Webservice));
                    return BadRequest(Messages.InvalidModel);
                }

                // The warning payload carries only User and Address, so the PaymentInformation
                // part, which holds the card number, is not serialized into the log.
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(new { fullPaymentModel.User, fullPaymentModel.Address }), Layers.Webservice));
                    return BadRequest(ModelState);
                }

                // When the logVerbose setting equals "1", the entry is built from the controller
                // context. Any other value, or a missing key, writes a plain information log with
                // an empty detail.
                if (ConfigurationManager.AppSettings["logVerbose"] == "1")
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Success, $"Iniciando solicitação de crédito pela autorizadora {client} para o usuário documento {fullPaymentModel.User.FiscalDocument}"));
                }
                else
                {
                    _logService.AddToBatch(Log.CreateInformationLog($"Iniciando solicitação de crédito pela autorizadora {client} para o usuário documento {fullPaymentModel.User.FiscalDocument}","", Layers.Webservice));
                }

               

                // Users are looked up by fiscal document within the calling client. When none
                // exists, one is mapped from the body and included. A repeat call with the same
                // document reuses the stored user and ignores the other user fields in the body.
                var user = _userService.GetUserByFiscalDocument(client, fullPaymentModel.User.FiscalDocument);

                if (user == null)
                {
                    user = Mapper.Map<User>(fullPaymentModel.User);
                    _userService.Include(client, user);
                }

                // Addresses are matched only by zip code within the user. A new one is stored only
                // when no address with that zip exists, so a different street under a known zip
                // reuses the stored record.
                var address = _addressService.GetAddressByZipCode(user.ExternalId, fullPaymentModel.Address.ZipCode);

                if (address == null)
                {
                    address = Mapper.Map<Address>(fullPaymentModel.Address);
                    // 'C' selects a billing address; every other character, for example 'E',
                    // selects a shipping address.
                    address.Type = fullPaymentModel.Address.AddressType == 'C' ? AddressType.Billing : AddressType.Shipping;
                    _addressService.Include(user.ExternalId, address);
                }

                // The card number is converted to Int64 and passed through GetSaltHash. Stored
                // payment informations are matched by comparing that hash with EvaluationData, so
                // the raw number is never compared. The first match wins.
                var validationHash = Convert.ToInt64(fullPaymentModel.PaymentInformation.CardNumber).GetSaltHash();
                var paymentInformation = _paymentInformationService.GetPaymentInformations(user.ExternalId)
                    .FirstOrDefault(infomation => infomation.EvaluationData == validationHash);

                // The transaction entity is mapped before the match result is checked because a
                // new PaymentInformation is derived from it when no stored card matches. The new
                // information is then added under the user's ExternalId.
                var paymentTransaction = Mapper.Map<PaymentTransaction>(fullPaymentModel.PaymentInformation);

                if (paymentInformation == null)
                {
                    paymentInformation = paymentTransaction.AdaptPaymentInformationFromSaleResponse();
                    _paymentInformationService.AddPaymentInfortmation(user.ExternalId, paymentInformation);
                }

                // Include receives the resolved user, address and payment information, the
                // transaction, and the same log service instance that this action flushes in its
                // finally block.
                _paymentService.Include(client, user, address, paymentInformation, paymentTransaction, _logService);

                // The model is mapped after Include returns, so it reflects the transaction object
                // as it stands at that point. Its TransactionId then drives the database reread.
                var transaction = Mapper.Map<PaymentModel>(paymentTransaction);

                var databaseTransaction = _paymentService.GetPayment(client, user.ExternalId, transaction.TransactionId);

                // When the stored transaction carries an instant-buy card id that no user has yet,
                // that id is registered with the user, address and payment information. A null id,
                // or one that already resolves to a user, skips this.
                if (databaseTransaction.CardIdInstantBuy != null && _userService.GetUserByInstantBuyKey(databaseTransaction.CardIdInstantBuy) == null)
                {
                    _paymentInformationService.AddInstantBuy(user, address, paymentInformation, databaseTransaction.CardIdInstantBuy);
                }

                // Only PaymentConfirmed leads to 201. Any other status logs the acquirer message
                // and returns 400 whose text is that message followed directly by the serialized
                // model.
                if (databaseTransaction.TransactionStatusId == (int)TransactionStatus.PaymentConfirmed)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Success, databaseTransaction.AquirerMessage, JsonConvert.SerializeObject(transaction)));
                }
                else
                {
                    _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Success, databaseTransaction.AquirerMessage, JsonConvert.SerializeObject(transaction)));
                    return BadRequest($"{databaseTransaction.AquirerMessage}{JsonConvert.SerializeObject(transaction)}");
                }

                // The Location path uses the user's ExternalId and the entity's TransactionId.
                // Most body fields come from the reread database row, and ClientOrderId comes from
                // the mapped model.
                return Created(string.Format("api/users/{0}/payments/{1}", user.ExternalId, paymentTransaction.TransactionId), new InstantPaymentResponse
                {
                    ClientOrderId = transaction.ClientOrderId,
                    SaleTransactionId = databaseTransaction.SaleTransactionId,
                    TransactionStatusId = databaseTransaction.TransactionStatusId,
                    RegistrationDate = databaseTransaction.RegistrationDate,
                    OrderKey = databaseTransaction.OrderKey,
                    CtfNsu = databaseTransaction.CtfNsu,
                    InstantBuyKey = databaseTransaction.CardIdInstantBuy
                });
            }
            catch (TransactionAlreadyExistsException alreadyExistsException)
            {
                // A duplicate transaction is answered with 409 Conflict carrying the exception
                // message; Post below answers the same case with 400.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Transação com ID já cadastrado para o adquirente {alreadyExistsException.SaleClientKey}", alreadyExistsException.ToString()));
                return Content(HttpStatusCode.Conflict, alreadyExistsException.Message);
            }
            catch (NoDataFoundException noDataFoundException)
            {
                // The null-conditional access and the fallback text let this log be written
                // whatever was bound from the body.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha ao encontrar informações vinculadas a transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", noDataFoundException.ToString()));
                return BadRequest(noDataFoundException.Message);
            }
            catch (StoneTransactionException stoneTransactionException)
            {
                // When the exception has no Error object, its message is returned with 400.
                // Otherwise each error item becomes a model-state entry keyed by its ErrorField
                // with its Description as the error, and the set is returned as a 400 validation
                // body.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha {stoneTransactionException.Category} ao realizar transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", stoneTransactionException.ToString()));

                if (stoneTransactionException.Error == null)
                {
                    return BadRequest(stoneTransactionException.Message);
                }

                var modelState = new ModelStateDictionary();

                foreach (var errorItem in stoneTransactionException.Error.ErrorItems)
                {
                    modelState.Add(errorItem.ErrorField, new ModelState {Errors = {errorItem.Description}});
                }

                return BadRequest(modelState);
            }
            catch (DataAccessException dataException)
            {
                // Data-access failures share the response mapping used by the lookup actions.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha de acesso a dados ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", dataException.ToString()));
                return this.GetResultFromDataAccessFailure(dataException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha genérica ao  ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", exception.ToString()));
                // Unlike the lookup actions, this 500 response passes the exception object to
                // InternalServerError.
                return InternalServerError(exception);
            }
            finally
            {
                // Flushes every entry queued on any path above under a new GUID string.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }  

        /// <summary>
        /// Records a safetypay payment for a user and address taken from the body. It follows
        /// Full's user and address handling but resolves no card data.
        /// </summary>
        [Route("safetypay"), HttpPost]
        public IHttpActionResult PostSafetypay([FromBody] SafetypayModel fullModel)
        {
            try
            {
                // Same header gate as the other actions; a missing or empty header ends the
                // request with 401.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // A missing body is logged as "null" and refused with 400 before ModelState is
                // read.
                if (fullModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(fullModel), Layers.Webservice));
                    return BadRequest(Messages.InvalidModel);
                }

                if (!ModelState.IsValid)
                {
                    // Here the whole model, user and address included, is serialized into the
                    // warning.
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(fullModel), Layers.Webservice));
                    return BadRequest(ModelState);
                }

                // The logVerbose choice works as in Full, but the non-verbose message here has the
                // wording used for credit requests.
                if (ConfigurationManager.AppSettings["logVerbose"] == "1")
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Success, $"Iniciando solicitação de safetypay pela autorizadora {client} para o usuário documento {fullModel.User.FiscalDocument}"));
                }
                else
                {
                    _logService.AddToBatch(Log.CreateInformationLog($"Iniciando solicitação de crédito pela autorizadora {client} para o usuário documento {fullModel.User.FiscalDocument}", "", Layers.Webservice));
                }



                // Users are reused by fiscal document within the client, or mapped from the body
                // and included when none is found, exactly as in Full.
                var user = _userService.GetUserByFiscalDocument(client, fullModel.User.FiscalDocument);


                if (user == null)
                {
                    user = Mapper.Map<User>(fullModel.User);
                    _userService.Include(client, user);
                }

                // Addresses are reused by zip code within the user or created. 'C' means billing
                // and any other character means shipping.
                var address = _addressService.GetAddressByZipCode(user.ExternalId, fullModel.Address.ZipCode);

                if (address == null)
                {
                    address = Mapper.Map<Address>(fullModel.Address);
                    address.Type = fullModel.Address.AddressType == 'C' ? AddressType.Billing : AddressType.Shipping;
                    _addressService.Include(user.ExternalId, address);
                }

                // Only ClientOrderId and ValueInCents come from the body. The other fields of the
                // new transaction keep their defaults when it is handed to IncludeSafetypay.
                var safetypayTransaction = new SafetypayTransaction
                {
                    ClientOrderId = fullModel.ClientOrderId,
                    ValueInCents = fullModel.ValueInCents

                };

                // The payment service receives the user, address, bare transaction and the shared
                // log service; no payment information argument exists on this path.
                _paymentService.IncludeSafetypay(client, user, address, safetypayTransaction, _logService);

                // Mapped after IncludeSafetypay returns. The success entry is queued before the
                // database reread, so it is flushed even if that reread throws.
                var transaction = Mapper.Map<SafetypayModel>(safetypayTransaction);

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Success, "Transação finalizada com sucesso.", JsonConvert.SerializeObject(transaction)));

                // No status check follows, so unlike Full this action returns 201 whatever status
                // the stored transaction has.
                var databaseTransaction = _paymentService.GetPayment(client, user.ExternalId, transaction.TransactionId);

                return Created(string.Format("api/users/{0}/payments/{1}", user.ExternalId, safetypayTransaction.TransactionId), new InstantPaymentResponse
                {
                    ClientOrderId = transaction.ClientOrderId,
                    SaleTransactionId = databaseTransaction.SaleTransactionId,
                    TransactionStatusId = databaseTransaction.TransactionStatusId,
                    RegistrationDate = databaseTransaction.RegistrationDate,
                    OrderKey = databaseTransaction.OrderKey,
                    CtfNsu = databaseTransaction.CtfNsu,
                    InstantBuyKey = databaseTransaction.CardIdInstantBuy
                });
            }
            catch (TransactionAlreadyExistsException alreadyExistsException)
            {
                // A duplicate is answered with 409, as in Full.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Transação com ID já cadastrado para o adquirente {alreadyExistsException.SaleClientKey}", alreadyExistsException.ToString()));
                return Content(HttpStatusCode.Conflict, alreadyExistsException.Message);
            }
            catch (NoDataFoundException noDataFoundException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha ao encontrar informações vinculadas a transação para o usuário {fullModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", noDataFoundException.ToString()));
                return BadRequest(noDataFoundException.Message);
            }
            catch (StoneTransactionException stoneTransactionException)
            {
                // Error items are turned into model-state entries keyed by field, or the message
                // alone is returned when there is no Error object.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha {stoneTransactionException.Category} ao realizar transação para o usuário {fullModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", stoneTransactionException.ToString()));

                if (stoneTransactionException.Error == null)
                {
                    return BadRequest(stoneTransactionException.Message);
                }

                var modelState = new ModelStateDictionary();

                foreach (var errorItem in stoneTransactionException.Error.ErrorItems)
                {
                    modelState.Add(errorItem.ErrorField, new ModelState { Errors = { errorItem.Description } });
                }

                return BadRequest(modelState);
            }
            catch (DataAccessException dataException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha de acesso a dados ao obter transação para o usuário {fullModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", dataException.ToString()));
                return this.GetResultFromDataAccessFailure(dataException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha genérica ao  ao obter transação para o usuário {fullModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", exception.ToString()));
                // This 500 response passes the exception object to InternalServerError, as Full
                // does.
                return InternalServerError(exception);
            }
            finally
            {
                // Flushes every entry queued above under a new GUID string.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Records a payment for a user who already has an instant-buy key, from the key, client
        /// order id and amount in cents alone.
        /// </summary>
        [Route(""), HttpPost]
        public IHttpActionResult Post([FromBody] InstantPaymentModel instantPaymentModel)
        {
            try
            {
                // Same header gate as the other actions; a missing or empty header ends the
                // request with 401.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // A null body is refused with 400 after an information log, before anything reads
                // InstantKey.
                if (instantPaymentModel == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Modelo vazio na transação"));
                    return BadRequest(Messages.InvalidModel);
                }
                
                // The start entry is queued before ModelState is examined, so an invalid request
                // still leaves this entry in the batch.
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Success, $"Iniciando solicitação de crédito pela autorizadora {client} para o usuário {instantPaymentModel.InstantKey}"));

                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(instantPaymentModel), Layers.Webservice));
                    return BadRequest(ModelState);
                }

                // The payment service builds the payment from the instant key, client order id and
                // value in cents. Its return value is mapped straight into PaymentModel.
                var transaction = Mapper.Map<PaymentModel>(_paymentService.Include(client, instantPaymentModel.InstantKey, instantPaymentModel.ClientOrderId, instantPaymentModel.ValueInCents, _logService));

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Success, "Transação finalizada com sucesso.", JsonConvert.SerializeObject(transaction)));

                // The user is resolved from the instant key only after the payment is included.
                // Its ExternalId then scopes the database reread by TransactionId.
                var user = _userService.GetUserByInstantBuyKey(instantPaymentModel.InstantKey);

                var databaseTransaction = _paymentService.GetPayment(client, user.ExternalId, transaction.TransactionId);
                // The Location path here uses the database SaleTransactionId, and InstantBuyKey
                // echoes the key from the request.
                return Created(string.Format("api/users/{0}/payments/{1}", user.ExternalId, databaseTransaction.SaleTransactionId), new InstantPaymentResponse {
                    ClientOrderId = transaction.ClientOrderId,
                    SaleTransactionId = databaseTransaction.SaleTransactionId,
                    TransactionStatusId = databaseTransaction.TransactionStatusId,
                    RegistrationDate = databaseTransaction.RegistrationDate,
                    OrderKey = databaseTransaction.OrderKey,
                    CtfNsu = databaseTransaction.CtfNsu,
                    InstantBuyKey = instantPaymentModel.InstantKey
                });
            }
            catch (TransactionAlreadyExistsException alreadyExistsException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Transação com ID já cadastrado para o adquirente {alreadyExistsException.SaleClientKey}", alreadyExistsException.ToString()));
                // This action answers a duplicate transaction with 400 instead of the 409 used by
                // Full and PostSafetypay.
                return BadRequest(alreadyExistsException.Message);
            }
            catch (NoDataFoundException noDataFoundException)
            {
                // InstantKey is read without a null check; every service call that can raise these
                // exceptions runs after the body was confirmed non-null.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha ao encontrar informações vinculadas a transação para o usuário {instantPaymentModel.InstantKey}", noDataFoundException.ToString()));
                return BadRequest(noDataFoundException.Message);
            }
            catch (StoneTransactionException stoneTransactionException)
            {
                // A failure without an Error object returns its message; otherwise each item
                // becomes a model-state error under its field name.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha {stoneTransactionException.Category} ao realizar transação para o usuário {instantPaymentModel.InstantKey}", stoneTransactionException.ToString()));

                if (stoneTransactionException.Error == null)
                {
                    return BadRequest(stoneTransactionException.Message);
                }

                var modelState = new ModelStateDictionary();

                foreach (var errorItem in stoneTransactionException.Error.ErrorItems)
                {
                    modelState.Add(errorItem.ErrorField, new ModelState { Errors = { errorItem.Description } });
                }

                return BadRequest(modelState);
            }
            catch (DataAccessException dataException)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha de acesso a dados ao obter transação para o usuário {instantPaymentModel.InstantKey}", dataException.ToString()));
                return this.GetResultFromDataAccessFailure(dataException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha genérica ao  ao obter transação para o usuário {instantPaymentModel.InstantKey}", exception.ToString()));
                // A bare 500 is returned here, without the exception object that Full and
                // PostSafetypay pass along.
                return InternalServerError();
            }
            finally
            {
                // Flushes the batch, including entries the payment service may have queued through
                // the shared log service, under a new GUID string.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Cancels a payment of the instant-buy key's user, selected by transaction id, on the same
        /// route shape as GetByKeyAndTransactionId but with the DELETE verb.
        /// </summary>
        [Route("{instantBuyKey}/payments/{transactionId}"), HttpDelete]
        public IHttpActionResult Delete(string instantBuyKey, string transactionId)
        {
            try
            {
                // Same header gate as the other actions; a missing or empty header ends the
                // request with 401.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.Webservice, Categories.Information, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (String.IsNullOrWhiteSpace(instantBuyKey))
                {
                    return BadRequest("InstantBuyKey cannot be null");
                }

                if (String.IsNullOrWhiteSpace(transactionId))
                {
                    return BadRequest("SaleTransactionId cannot be null");
                }

                // An unknown key is answered with 400, before any cancellation is attempted.
                var user = _userService.GetUserByInstantBuyKey(instantBuyKey);

                if (user == null)
                {
                    return BadRequest($"Usuário com a chave {instantBuyKey} não foi encontrado.");
                }

                // CancelTran receives the client, the user's ExternalId, the transaction id and
                // the shared log service. A non-null result is mapped and returned with 200; null
                // is answered with 400 naming the transaction id.
                var transaction = _paymentService.CancelTran(client, user.ExternalId, transactionId, _logService);
                if (transaction != null)
                {
                    var response = Mapper.Map<InstantPaymentResponse>(transaction);
                    return Ok(response);    
                }
                return BadRequest($"Não foi possível realizar o cancelamento da transação: {transactionId}");
            }
            catch (DataAccessException dataException)
            {
                // The log text matches the lookup actions, so a failed cancellation shows the same
                // wording as a failed read.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha de acesso a dados ao obter transação {transactionId} para o usuário {instantBuyKey}", dataException.ToString()));
                return this.GetResultFromDataAccessFailure(dataException);
            }
            catch (Exception exception)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.ExternalWs, Categories.Failure, $"Falha genérica ao  ao obter transação {transactionId} para o usuário {instantBuyKey}", exception.ToString()));
                return InternalServerError();
            }
            finally
            {
                // Flushes without an argument, like the GET lookups, so entries queued by
                // CancelTran are written in the same batch.
                _logService.BatchRegister();
            }
        }
    }
}
