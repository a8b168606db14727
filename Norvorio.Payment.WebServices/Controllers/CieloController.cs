/*
 * Exposes HTTP endpoints under api/cielo/instant that register and query card payments, cancel
 * them, request a 3DS token, validate a card and retry pending captures, handing the work to
 * injected services. Every action first requires the Norvorio-Payment-Client header and passes its
 * first value to the service calls as the acquirer code. During a request, log entries are queued
 * on the shared log service with AddToBatch, and BatchRegister writes them in each action's
 * finally block, so early returns and error paths also flush them. Known exception types map to
 * 400 responses, data-access failures to GetResultFromDataAccessFailure, and anything else to 500,
 * except in CheckCreditCard and RetryTransactionCapture.
 */
using AutoMapper;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Properties;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Web.Http;
using Norvorio.Payment.Services.Cielo.Cielo;
using Transaction = Norvorio.Payment.Repositories.Entities.Transaction;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// All routes below are relative to this prefix. Full therefore answers POST
    /// api/cielo/instant/full, and Post, with its empty route, answers POST api/cielo/instant
    /// itself.
    /// </summary>
    [RoutePrefix("api/cielo/instant")]
    public class CieloController : BaseController
    {
        /// <summary>
        /// Holds the request's log batch: entries added with AddToBatch stay pending until an
        /// action's finally block calls BatchRegister.
        /// </summary>
        private readonly ILogService _logService;
        private readonly IUserService _userService;

        private readonly IPaymentService _paymentService;
        private readonly IAddressService _addressService;
        private readonly IPaymentInformationService _paymentInformationService;
        private readonly ISaleConfigurationRepository _configurationRepository;

        /// <summary>
        /// Dependencies arrive by constructor injection, and each action uses only the services it
        /// needs.
        /// </summary>
        public CieloController(IPaymentService paymentService, IPaymentInformationService paymentInformationService,
            IUserService userService, IAddressService addressService, ILogService logService,
            ISaleConfigurationRepository configurationRepository)
        {
            _paymentService = paymentService;
            _paymentInformationService = paymentInformationService;
            _userService = userService;
            _addressService = addressService;
            _logService = logService;
            _configurationRepository = configurationRepository;
        }

        /// <summary>
        /// Handles a first payment with full card data. It finds or creates the user by fiscal
        /// document, then the address by zip code, then the stored payment information by card
        /// hash, and only then submits the transaction. Each later lookup keys on user.ExternalId,
        /// so the order cannot change. After the payment is included, the stored transaction is
        /// read back. When that transaction carries an instant-buy card id, the id is registered
        /// for later use by Post. The action returns 201 with an InstantPaymentResponse.
        /// </summary>
        [Route("full")]
        [HttpPost]
        public IHttpActionResult Full([FromBody] FullPaymentModel fullPaymentModel)
        {
            try
            {
                // HttpHeaders.GetValues throws InvalidOperationException for an absent header, so
                // presence is tested before reading. The Unauthorized return still passes through
                // finally, which flushes the warning.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // If the header is repeated, only its first value is used as the acquirer code.
                var adquirentCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                // Covers a header that exists but yields no first value.
                if (adquirentCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // A missing or unparsable body binds to null. This check runs before the
                // ModelState branch, whose warning reads fullPaymentModel.User and
                // fullPaymentModel.Address.
                if (fullPaymentModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog(string.Format("Model Não preenchido. Venda não será realizada"), Newtonsoft.Json.JsonConvert.SerializeObject(fullPaymentModel)));
                    return BadRequest(Messages.InvalidModel);
                }

                // ModelState holds the validation errors from model binding, and they are returned
                // as the 400 body.
                if (!ModelState.IsValid)
                {
                    // Only the user and address parts are serialized into the warning; the payment
                    // information stays out of the log.
                    _logService.AddToBatch(Log.CreateWarningLog(string.Format("Model inválido. Venda não será realizada"), Newtonsoft.Json.JsonConvert.SerializeObject(new { fullPaymentModel.User, fullPaymentModel.Address })));
                    return BadRequest(ModelState);
                }

                // Users are looked up within the acquirer code. When no user has this fiscal
                // document, the request's user data is mapped and included, and its ExternalId
                // keys every later lookup.
                var user = _userService.GetUserByFiscalDocument(adquirentCode, fullPaymentModel.User.FiscalDocument);
                if (user == null)
                {
                    user = Mapper.Map<User>(fullPaymentModel.User);
                    _userService.Include(adquirentCode, user);
                }

                // An existing address with the same zip code is reused for this user. Different
                // street details sent with a known zip code are therefore not stored.
                var address = _addressService.GetAddressByZipCode(user.ExternalId, fullPaymentModel.Address.ZipCode);
                if (address == null)
                {
                    address = Mapper.Map<Address>(fullPaymentModel.Address);
                    // Only 'C' gives Commercial; any other character, including lowercase 'c',
                    // gives Residential.
                    address.Type = fullPaymentModel.Address.AddressType == 'C' ?
                                    Repositories.Entities.Enums.AddressType.Commercial :
                                    Repositories.Entities.Enums.AddressType.Residential;
                    // The new address is included under the user's ExternalId, which ties it to
                    // the user found or created above.
                    _addressService.Include(user.ExternalId, address);
                }



                // The mapped transaction is both the source of any new payment information and the
                // object handed to _paymentService.Include below.
                var paymentTransaction = Mapper.Map<PaymentTransaction>(fullPaymentModel.PaymentInformation);

                // The card number is converted to Int64 and salt-hashed, and stored payment
                // information is matched on EvaluationData against this hash rather than against a
                // raw number. A value that Convert.ToInt64 rejects throws and ends in the generic
                // handler as a 500.
                var validationHash = PaymentTransactionExtension.GetSaltHash(Convert.ToInt64(fullPaymentModel.PaymentInformation.CardNumber));

                // FirstOrDefault takes the first stored record with an equal hash, so duplicate
                // records for one card resolve to whichever the service returns first.
                var paymentInformation =
                    _paymentInformationService.GetPaymentInformations(user.ExternalId)
                                  .FirstOrDefault(infomation => infomation.EvaluationData == validationHash);
                if (paymentInformation == null)
                {
                    // When the card is new for this user, payment information is built from the
                    // transaction and added under the user before the payment is submitted.
                    paymentInformation = paymentTransaction.AdaptPaymentInformationFromSaleResponse();
                    _paymentInformationService.AddPaymentInfortmation(user.ExternalId, paymentInformation);
                }

                // Verbose mode needs the setting to be exactly "1". A missing key or any other
                // value writes the plain information log without controller context. A null
                // CardType is reported as "CreditCard" in both messages.
                if (ConfigurationManager.AppSettings["logVerbose"] == "1")
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.GeneralInformation, $"Iniciando solicitação de {(paymentTransaction.CardType == null ? "CreditCard" : paymentTransaction.CardType)} pela autorizadora {adquirentCode} para o usuário documento {fullPaymentModel.User.FiscalDocument}"));
                }   
                else
                {
                    _logService.AddToBatch(Log.CreateInformationLog( $"Iniciando solicitação de {(paymentTransaction.CardType == null ? "CreditCard" : paymentTransaction.CardType)} pela autorizadora {adquirentCode} para o usuário documento {fullPaymentModel.User.FiscalDocument}"));
                }
                    
                
                // Submits the sale. The log service is passed along so the payment service can add
                // entries to this request's batch.
                _paymentService.Include(adquirentCode, user, address, paymentInformation, paymentTransaction, _logService);

                // Mapping happens after Include, so the model's TransactionId, used for the
                // read-back below, comes from the transaction as it stands after submission.
                var paymentModel = Mapper.Map<PaymentModel>(paymentTransaction);

                // This success entry is queued before the read-back, so it stays in the batch even
                // if GetPayment then throws.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.GeneralInformation, "Transação finalizada com sucesso.", Newtonsoft.Json.JsonConvert.SerializeObject(paymentModel)));

                // Reads the stored transaction back to get the fields the response returns, such
                // as SaleTransactionId, status, OrderKey, CtfNsu and PaymentModeCode.
                var transaction = _paymentService.GetPayment(adquirentCode, user.ExternalId, paymentModel.TransactionId);

                // An instant-buy key is stored only when the transaction returned one and no user
                // is yet linked to it, so repeating a purchase with the same card does not add a
                // second record.
                if(transaction.CardIdInstantBuy != null)
                {
                    if(_userService.GetUserByInstantBuyKey(transaction.CardIdInstantBuy) == null)
                    {
                        _paymentInformationService.AddInstantBuy(user, address, paymentInformation, transaction.CardIdInstantBuy);
                    }                    
                }

                // The Location header uses paymentTransaction.TransactionId, whereas Post builds
                // its Location from SaleTransactionId.
                return Created
                    (
                       $"api/users/{user.ExternalId}/payments/{paymentTransaction.TransactionId}",
                        new InstantPaymentResponse
                        {
                            ClientOrderId = paymentModel.ClientOrderId,
                            SaleTransactionId = transaction.SaleTransactionId,
                            TransactionStatusId = transaction.TransactionStatusId,
                            RegistrationDate = transaction.RegistrationDate,
                            OrderKey = transaction.OrderKey,
                            CtfNsu = transaction.CtfNsu,                            
                            UserExternalId = user.ExternalId,
                            InstantBuyKey = transaction.CardIdInstantBuy,
                            PaymentModeCode = transaction.PaymentModeCode
                        });
            }
            catch (Exception ex) when (ex is CieloTransactionException || ex is CieloZeroAuthException)
            {
                // The exception filter routes both Cielo failure types here before the general
                // catch can take them. The "NAO DEFINIDO" fallback covers a null model.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha ao realizar transação com a cielo para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", ex.ToString()));
                return BadRequest(ex.Message);
            }

            catch (TransactionAlreadyExistsException ex)
            {
                // A transaction id already registered for the acquirer becomes a 400 carrying the
                // exception message.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Transação com ID já cadastrado para o adquirente {ex.SaleClientKey}", ex.ToString()));
                return BadRequest(ex.Message);
            }

            catch (NoDataFoundException ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha ao encontrar informações vinculadas a transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", ex.ToString()));
                return BadRequest(ex.Message);
            }

            catch (DataAccessException ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha de acesso a dados ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", ex.ToString()));
                // The data-access failure is mapped by GetResultFromDataAccessFailure, so that
                // extension decides the status code.
                return this.GetResultFromDataAccessFailure(ex);
            }

            catch (Exception ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha genérica ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", ex.ToString()));
                // Unlike Post and Get, this handler returns InternalServerError(ex), which passes
                // the exception into the result.
                return InternalServerError(ex);
            }
            finally
            {
                //Registra Logs
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }


        /// <summary>
        /// Returns a stored payment by its transaction id for the calling acquirer, mapped to
        /// InstantPaymentResponse. It responds 200, or 400 for a blank id, or 401 without the
        /// client header.
        /// </summary>
        [Route("payments/{transactionId}")]
        [HttpGet]
        public IHttpActionResult Get(string transactionId)
        {
            try
            {

                // Same header guard as Full, with each rejection also passed to LogWrite.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");
                    return Unauthorized();
                }
                var adquirentCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (adquirentCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");
                    return Unauthorized();
                }
                // IsNullOrWhiteSpace also refuses an id made only of whitespace, such as an
                // encoded space in the URL.
                if (string.IsNullOrWhiteSpace(transactionId))
                {
                    LogWrite("Return: SaleTransactionId cannot be null");
                    return BadRequest("SaleTransactionId cannot be null");
                }

                // Null is passed for the user external id and the two parameters after the
                // transaction id. What the final true selects is decided inside GetPayment.
                var payment = Mapper.Map<InstantPaymentResponse>(_paymentService.GetPayment(adquirentCode, null, transactionId, null, null, true));
                LogWrite("Return: ok");
                return Ok(payment);
            }
            catch (DataAccessException dataAccessException)
            {
                LogWrite($"Falha de acesso a dados ao obter transação {transactionId}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha de acesso a dados ao obter transação {transactionId}", dataAccessException.ToString()));

                return this.GetResultFromDataAccessFailure(dataAccessException);
            }
            catch (Exception ex)
            {
                LogWrite($"Falha genérica ao  ao obter transação {transactionId}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha genérica ao  ao obter transação {transactionId}", ex.ToString()));
                // Here InternalServerError carries no exception, unlike in Full.
                return InternalServerError();
            }
            finally
            {
                //Registra Logs
                _logService.BatchRegister();
            }
        }


        /// <summary>
        /// Charges a card already registered through an instant-buy key. The key identifies the
        /// user, the security code and amount come from the body, and 3DS data is sent when Cavv is
        /// present. The action returns 201 with the stored transaction's details.
        /// </summary>
        [Route("")]
        [HttpPost]
        public IHttpActionResult Post([FromBody] InstantPaymentModel instantPaymentModel)
        {
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");
                    return Unauthorized();
                }

                var adquirentCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (adquirentCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");
                    return Unauthorized();
                }   

                // A null body is rejected before the start log, which reads InstantKey from the
                // model.
                if (instantPaymentModel == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Modelo vazio na transação"));
                    LogWrite("Modelo vazio na transação");
                    return BadRequest(Messages.InvalidModel);
                }

                // The start is logged before validation, so an invalid request still leaves this
                // entry as well as the warning below.
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.GeneralInformation, string.Format("Iniciando solicitação de crédito pela autorizadora {0} para o usuário {1}", adquirentCode, instantPaymentModel.InstantKey)));
                LogWrite(string.Format("Iniciando solicitação de crédito pela autorizadora {0} para o usuário {1}", adquirentCode, instantPaymentModel.InstantKey));

                if (!ModelState.IsValid)
                {
                    // Only the key, the amount in cents and the client order id enter the warning;
                    // the security code is left out.
                    _logService.AddToBatch(Log.CreateWarningLog(string.Format("Model inválido. Venda não será realizada"), Newtonsoft.Json.JsonConvert.SerializeObject(new { instantPaymentModel.InstantKey, instantPaymentModel.ValueInCents, instantPaymentModel.ClientOrderId })));
                    LogWrite("Model inválido. Venda não será realizada");
                    return BadRequest(ModelState);
                }

                

                // The instant key alone resolves the user. An unknown key is raised as
                // UserNotFoundException, so the catch below logs it and answers 400.
                User user = _userService.GetUserByInstantBuyKey(instantPaymentModel.InstantKey);

                if (user == null)
                {
                    LogWrite("Usuário não encontrado, token inválido.");
                    throw new UserNotFoundException("Usuário não encontrado, token inválido.");
                }

                PaymentTransaction paymentTransaction;

                // A non-null Cavv selects the overload that also takes Xid and Eci, the 3-D Secure
                // authentication values. Otherwise the overload without them is used. Xid and Eci
                // are not checked here.
                if (instantPaymentModel.Cavv != null)
                {
                    paymentTransaction = _paymentService.Include(adquirentCode, user,
                        instantPaymentModel.InstantKey, instantPaymentModel.SecurityCode,
                        instantPaymentModel.ValueInCents, instantPaymentModel.ClientOrderId,
                        instantPaymentModel.Cavv, instantPaymentModel.Xid, instantPaymentModel.Eci, _logService);
                }
                else
                {
                    paymentTransaction = _paymentService.Include(adquirentCode, user,
                        instantPaymentModel.InstantKey, instantPaymentModel.SecurityCode,
                        instantPaymentModel.ValueInCents, instantPaymentModel.ClientOrderId, _logService);
                }

                // Mapped from the transaction that Include returned, whose TransactionId drives
                // the read-back next.
                var paymentModel = Mapper.Map<PaymentModel>(paymentTransaction);

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.GeneralInformation, "Transação finalizada com sucesso.", Newtonsoft.Json.JsonConvert.SerializeObject(paymentModel)));

                var transaction = _paymentService.GetPayment(adquirentCode, user.ExternalId, paymentModel.TransactionId);

                LogWrite("Return: InstantPaymentResponse - OK");

                // The response echoes the request's InstantKey, whereas Full returns the key found
                // on the stored transaction.
                return Created
                    (
                       $"api/users/{user.ExternalId}/payments/{transaction.SaleTransactionId}",
                        new InstantPaymentResponse
                        {
                            ClientOrderId = paymentModel.ClientOrderId,
                            SaleTransactionId = transaction.SaleTransactionId,
                            TransactionStatusId = transaction.TransactionStatusId,
                            RegistrationDate = transaction.RegistrationDate,
                            OrderKey = transaction.OrderKey,
                            CtfNsu = transaction.CtfNsu,
                            UserExternalId = user.ExternalId,
                            InstantBuyKey = instantPaymentModel.InstantKey,
                            PaymentModeCode = transaction.PaymentModeCode
                        });
            }
            catch (TransactionAlreadyExistsException ex)
            {
                // C# picks the first catch that matches, so these specific types must stay above
                // DataAccessException and Exception. Each known case answers 400 with its message.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Transação com ID já cadastrado para o adquirente {ex.SaleClientKey}", ex.ToString()));
                LogWrite($"Exception: Transação com ID já cadastrado para o adquirente {ex.SaleClientKey}");
                return BadRequest(ex.Message);
            }

            catch (NoDataFoundException ex)
            {
                LogWrite($"Falha ao encontrar informações vinculadas a transação para o usuário {instantPaymentModel.InstantKey}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha ao encontrar informações vinculadas a transação para o usuário {instantPaymentModel.InstantKey}", ex.ToString()));
                return BadRequest(ex.Message);
            }

            catch (UserNotFoundException ex)
            {
                LogWrite($"Falha ao encontrar encontrar usuário utilizando o token: {instantPaymentModel.InstantKey}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha ao encontrar encontrar usuário utilizando o token: {instantPaymentModel.InstantKey}", ex.ToString()));
                return BadRequest(ex.Message);
            }

            catch (CieloTransactionException ex)
            {
                LogWrite($"Falha ao realizar transação com a cielo para o usuário {instantPaymentModel.InstantKey}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha ao realizar transação com a cielo para o usuário {instantPaymentModel.InstantKey}", ex.ToString()));
                return BadRequest(ex.Message);
            }

            catch (DataAccessException ex)
            {
                LogWrite($"Falha de acesso a dados ao obter transação para o usuário {instantPaymentModel.InstantKey}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha de acesso a dados ao obter transação para o usuário {instantPaymentModel.InstantKey}", ex.ToString()));
                // As in Full, GetResultFromDataAccessFailure chooses the response for data-access
                // failures.
                return this.GetResultFromDataAccessFailure(ex);
            }

            catch (Exception ex)
            {
                LogWrite($"Falha genérica ao  ao obter transação para o usuário {instantPaymentModel.InstantKey}");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha genérica ao  ao obter transação para o usuário {instantPaymentModel.InstantKey}", ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                //Registra Logs
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Cancels a payment identified by OrderKey for the calling acquirer and returns the
        /// service's result with 200.
        /// </summary>
        [Route("cancel")]
        [HttpPost]
        public IHttpActionResult Cancel([FromBody] CancelPaymentModel cancelPaymentModel)
        {
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    LogWrite("Mensagem não autorizada recebida");
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var adquirentCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (adquirentCode == null)
                {
                    LogWrite("Mensagem não autorizada recebida");
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (cancelPaymentModel == null)
                {
                    LogWrite("Modelo vazio na transação");
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Modelo vazio na transação"));
                    return BadRequest(Messages.InvalidModel);
                }

                // The start entry is written after the null check, because it reads OrderKey, and
                // before validation.
                LogWrite(string.Format("Iniciando solicitação de cancelamento de crédito pela autorizadora {0} para o orderkey {1}", adquirentCode, cancelPaymentModel.OrderKey));
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.GeneralInformation, string.Format("Iniciando solicitação de cancelamento de crédito pela autorizadora {0} para o orderkey {1}", adquirentCode, cancelPaymentModel.OrderKey)));

                if (!ModelState.IsValid)
                {
                    LogWrite("Model inválido. Cancelamento não será realizado");
                    _logService.AddToBatch(Log.CreateWarningLog(string.Format("Model inválido. Cancelamento não será realizado"), Newtonsoft.Json.JsonConvert.SerializeObject(cancelPaymentModel)));
                    return BadRequest(ModelState);
                }

                // The third argument is passed as null; its meaning is decided inside Cancel.
                var cancelTransaction = _paymentService.Cancel(adquirentCode, cancelPaymentModel.OrderKey, null);

                LogWrite("Sucesso.");


                return Ok(cancelTransaction);
            }
            catch (WebException wex)
            {
                // A WebException is answered with its message and adds no batch entry, although
                // finally still flushes anything already queued.
                return BadRequest(wex.Message);
            }
            catch (CieloTransactionCancelException ex)
            {

                // Cancel failures reported by the service become 400 with the exception message,
                // after being logged with the order key.
                LogWrite(string.Format("Erro ao cancelar transação: {0}", cancelPaymentModel.OrderKey));
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, string.Format("Erro ao cancelar transação: {0}", cancelPaymentModel.OrderKey), ex.ToString()));
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                LogWrite(string.Format("Falha genérica para cancelar o pagamento {0}", cancelPaymentModel.OrderKey));
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, string.Format("Falha genérica para cancelar o pagamento {0}", cancelPaymentModel.OrderKey), ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                //Registra Logs
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Requests a 3DS token. The validated model is serialized to JSON and passed as a string
        /// to GetToken together with the acquirer code, and the token is returned with 200.
        /// </summary>
        [Route("gettoken3ds")]
        [HttpPost]
        public IHttpActionResult GetToken3ds([FromBody] GetToken3DSModel token3DSModel)
        {
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    LogWrite("Mensagem não autorizada recebida");
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var adquirentCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (adquirentCode == null)
                {
                    LogWrite("Mensagem não autorizada recebida");
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // A null body is rejected before validation, and the warning is written both
                // through LogWrite and to the batch.
                if (token3DSModel == null)
                {
                    LogWrite("Modelo vazio na transação");
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Modelo vazio na transação"));
                    return BadRequest(Messages.InvalidModel);
                }

                LogWrite("Iniciando solicitação de Token 3DS");
                _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.GeneralInformation, "Iniciando solicitação de Token 3DS"));

                if (!ModelState.IsValid)
                {
                    LogWrite("Model inválido. Solicitação não será realizado");
                    _logService.AddToBatch(Log.CreateWarningLog(string.Format("Model inválido. Solicitação não será realizado"), Newtonsoft.Json.JsonConvert.SerializeObject(token3DSModel)));
                    return BadRequest(ModelState);
                }

                // GetToken receives JSON text rather than the model object, so the property names
                // in GetToken3DSModel set the shape of that text.
                var token3D = _paymentService.GetToken(adquirentCode, Newtonsoft.Json.JsonConvert.SerializeObject(token3DSModel));

                return Ok(token3D);
            }
            catch (WebException wex)
            {
                // Network failures surface as 400 with only the message and no batch entry, the
                // same as in Cancel.
                return BadRequest(wex.Message);
            }
            catch (Exception ex)
            {
                LogWrite($"Falha genérica ao solicitar token");
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, $"Falha genérica ao solicitar token", ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                //Registra Logs
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Validates card data posted directly as a PaymentTransaction entity, with no null or
        /// ModelState check, and returns the mapped ValidationReturn as 201 at a fixed location.
        /// </summary>
        [Route("checkcreditcard")]
        [HttpPost]
        public IHttpActionResult CheckCreditCard([FromBody] PaymentTransaction creditCardInfo)
        {
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var adquirentCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (adquirentCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // ValidateCard receives the entity and the acquirer code, and AutoMapper turns its
                // result into ValidationReturn.
                var validationReturn = Mapper.Map<ValidationReturn>(_paymentService.ValidateCard(creditCardInfo, adquirentCode));

                return Created("api/cielo/instant/checkcreditcard", validationReturn);
            }
            catch (Exception e)
            {
                // Every exception becomes 400 with its message here, including failures inside the
                // service, so this action has no 500 path.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, "Falha ao validar cartão", e.ToString()));
                return BadRequest(e.Message);
            }
            finally
            {
                //Registra Logs
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }

        }

        /// <summary>
        /// Retries capture for all transactions the payment service reports as not captured. It
        /// takes no body, only the client header.
        /// </summary>
        [Route("retrytransactioncapture")]
        [HttpPost]
        public IHttpActionResult RetryTransactionCapture()
        {
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                var adquirentCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (adquirentCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Layers.WebService, Categories.Warning, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // GetNotCapturedTransaction takes no arguments, so the acquirer code affects only
                // the RetryCapture call.
                var data = _paymentService.GetNotCapturedTransaction();
                // An empty array short-circuits with 200 and a text message, so callers then
                // receive a string instead of the retry result.
                if (data.Length <= 0)
                {
                    return Ok("Não existem transações pendentes de captura na base PAYMENTS");
                }

                // RetryCapture gets the whole pending array at once, and its result is returned
                // unchanged with 200.
                var informationReturn = _paymentService.RetryCapture(data, adquirentCode);

                return Ok(informationReturn);
            }
            catch (Exception e)
            {
                // As in CheckCreditCard, any failure becomes 400, including a null array from the
                // fetch, which fails at data.Length.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Layers.BusinessLogic, Categories.Error, "Falha ao recapturar transações", e.ToString()));
                return BadRequest(e.Message);
            }
            finally
            {
                //Registra Logs
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }           
        }
    }
}
