/*
 * Exposes two HTTP endpoints under api/getnet/instant: POST full creates a payment in one call,
 * and GET payments/{transactionId} reads one back, asking the acquirer for it. POST finds or
 * creates the user, the address and the stored card data, then registers the transaction. Both
 * endpoints need the Norvorio-Payment-Client header. Its first value names the client and scopes
 * the user and payment lookups. Log entries pile up through AddToBatch and are written once by
 * BatchRegister in each finally block, so early rejections and failures are logged too. The catch
 * blocks turn service exceptions into HTTP status codes.
 */
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Entities.Enums;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Extensions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Properties;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// GetnetController 
    /// </summary>
    /// <seealso cref="Norvorio.Payment.WebServices.Controllers.BaseController" />
    [RoutePrefix("api/getnet/instant")]
    public class GetnetController : BaseController
    {
        /// <summary>
        /// Services passed in through the constructor. The log service holds this request's pending
        /// batch of entries until BatchRegister writes it.
        /// </summary>
        private readonly IPaymentService _paymentService;
        private readonly IPaymentInformationService _paymentInformationService;
        private readonly IUserService _userService;
        private readonly IAddressService _addressService;
        private readonly ILogService _logService;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetnetController"/> class.
        /// </summary>
        /// <param name="paymentService">The payment service.</param>
        /// <param name="paymentInformationService">The payment information service.</param>
        /// <param name="userService">The user service.</param>
        /// <param name="addressService">The address service.</param>
        /// <param name="logService">The log service.</param>
        public GetnetController(IPaymentService paymentService, IPaymentInformationService paymentInformationService, IUserService userService, IAddressService addressService, ILogService logService)
        {
            this._paymentService = paymentService;
            this._paymentInformationService = paymentInformationService;
            this._userService = userService;
            this._addressService = addressService;
            this._logService = logService;
        }

        /// <summary>
        /// Create a new full payment.
        /// </summary>
        /// <param name="fullPaymentModel">The payment model.</param>
        [Route("full")]
        [HttpPost]
        public IHttpActionResult Post([FromBody] GetnetFullPaymentModel fullPaymentModel)
        {
            // The finally block below runs after every return in this try, including the early 401
            // and 400 responses, so their warning entries are written as well.
            try
            {
                // A request without the client header gets 401 Unauthorized with no authentication
                // challenge, and nothing is read or written.
                if (!this.Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.INTEGRATION, Categories.WARNING, "Mensagem não autorizada recebida"));
                    return this.Unauthorized(new AuthenticationHeaderValue[0]);
                }

                // GetValues is only called after Contains has passed. FirstOrDefault yields null
                // if the header has no values, and that is also treated as unauthorized.
                var client = this.Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (client == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.INTEGRATION, Categories.WARNING, "Mensagem não autorizada recebida"));
                    return this.Unauthorized(new AuthenticationHeaderValue[0]);
                }

                // A null model means the body was missing or could not be bound. It gets 400 with
                // the InvalidModel message before ModelState is checked.
                if (fullPaymentModel == null)
                {
                    this._logService.AddToBatch(Logs.Entities.Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", Newtonsoft.Json.JsonConvert.SerializeObject(fullPaymentModel)));
                    return this.BadRequest(Messages.InvalidModel);
                }

                // Only the User and Address parts are serialized into the warning, so the card
                // data in PaymentInformation is kept out of this log entry.
                if (!this.ModelState.IsValid)
                {
                    this._logService.AddToBatch(Logs.Entities.Log.CreateWarningLog("Model inválido. Venda não será realizada", Newtonsoft.Json.JsonConvert.SerializeObject(new { fullPaymentModel.User, fullPaymentModel.Address })));
                    return this.BadRequest(this.ModelState);
                }

                // The setting must equal the exact string "1" to get the context-rich TRACE entry.
                // A missing setting or any other value falls back to a plain information entry.
                if (System.Configuration.ConfigurationManager.AppSettings["logVerbose"] == "1")
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(
                        Layers.INTEGRATION, 
                        Categories.TRACE, 
                        $"Iniciando solicitação de crédito pela autorizadora {client} para o usuário documento {fullPaymentModel.User.FiscalDocument}"));
                }
                else
                {
                    _logService.AddToBatch(Logs.Entities.Log.CreateInformationLog($"Iniciando solicitação de crédito pela autorizadora {client} para o usuário documento {fullPaymentModel.User.FiscalDocument}"));
                }

                // Users are looked up by client and fiscal document. If no user exists yet, one is
                // mapped from the request and included. Each later call is keyed on
                // user.ExternalId.
                var user = this._userService.GetUserByFiscalDocument(client, fullPaymentModel.User.FiscalDocument);
                if (user == null)
                {
                    user = AutoMapper.Mapper.Map<User>(fullPaymentModel.User);
                    this._userService.Include(client, user);
                }

                // Addresses are matched by the user's external id and zip code. A new address is
                // only created when no address for that zip code exists.
                var address = this._addressService.GetAddressByZipCode(user.ExternalId, fullPaymentModel.Address.ZipCode);
                if (address == null)
                {
                    address = AutoMapper.Mapper.Map<Address>(fullPaymentModel.Address);
                    // An AddressType of 'C' maps to BILLING. Any other character, including
                    // lowercase 'c', maps to DELIVERY.
                    address.Type = (fullPaymentModel.Address.AddressType == 'C') ? AddressType.BILLING : AddressType.DELIVERY;
                    this._addressService.Include(user.ExternalId, address);
                }

                // The transaction is mapped from the request's PaymentInformation. The same object
                // is passed to Include, then mapped to the response model and used for the
                // Location URI.
                var requestPayment = AutoMapper.Mapper.Map<Services.Entities.PaymentTransaction>(fullPaymentModel.PaymentInformation);
                // The card number must parse as a 64-bit integer. Non-digit text or a value beyond
                // Int64 range throws, and the generic catch returns 500.
                var validationHash = Convert.ToInt64(fullPaymentModel.PaymentInformation.CardNumber).GetSaltHash();

                // Stored payment information is reused when its EvaluationData equals the hash of
                // this card number. When several match, the first one wins.
                var paymentInformation = this._paymentInformationService.GetPaymentInformations(user.ExternalId).FirstOrDefault(infomation => infomation.EvaluationData == validationHash);

                // With no match, new payment information is adapted from the mapped transaction
                // and stored under the user before the payment is included.
                if (paymentInformation == null)
                {
                    paymentInformation = requestPayment.AdaptPaymentInformationFromSaleResponse();
                    this._paymentInformationService.AddPaymentInfortmation(user.ExternalId, paymentInformation);
                }

                // The controller's own log service instance is passed into Include along with the
                // client, user, address and payment information.
                this._paymentService.Include(client, user, address, paymentInformation, requestPayment, this._logService);

                // The response model is mapped from requestPayment after Include has run. Its
                // TransactionId is the key for the read-back below.
                var paymentResponse = AutoMapper.Mapper.Map<PaymentModel>(requestPayment);

                this._logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(
                    Layers.WEBSERVICES, 
                    Categories.TRACE, 
                    "Transação finalizada com sucesso.", 
                    Newtonsoft.Json.JsonConvert.SerializeObject(paymentResponse)));

                // The payment is read back so that fields such as SaleTransactionId, status,
                // OrderKey and CtfNsu can fill the response body.
                var responseTransaction = this._paymentService.GetPayment(client, user.ExternalId, paymentResponse.TransactionId);

                // The reply is 201 Created. The Location path is built from the user's external id
                // and the transaction id.
                return this.Created(
                    $"api/users/{user.ExternalId}/payments/{requestPayment.TransactionId}",
                    new InstantPaymentResponse
                    {
                        ClientOrderId = paymentResponse.ClientOrderId,
                        SaleTransactionId = responseTransaction.SaleTransactionId,
                        TransactionStatusId = responseTransaction.TransactionStatusId,
                        RegistrationDate = responseTransaction.RegistrationDate,
                        OrderKey = responseTransaction.OrderKey,
                        CtfNsu = responseTransaction.CtfNsu,
                        UserExternalId = user.ExternalId
                    });
            }
            catch (TransactionAlreadyExistsException e)
            {
                this._logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(
                    Layers.WEBSERVICES, 
                    Categories.ERROR, 
                    $"Transação com ID já cadastrado para o adquirente {e.SaleClientKey}", 
                    e.ToString()));
                // A duplicate transaction for the acquirer returns 409 Conflict with the exception
                // message. This catch must stay above the generic Exception catch to be reached.
                return this.Content(System.Net.HttpStatusCode.Conflict, e.Message);
            }
            catch (NoDataFoundException e)
            {
                // The null-conditional with the "NAO DEFINIDO" fallback keeps the log message
                // buildable when the model was never bound.
                this._logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(
                    Layers.WEBSERVICES, 
                    Categories.ERROR, 
                    $"Falha ao encontrar informações vinculadas a transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", 
                    e.ToString()));

                return this.BadRequest(e.Message);
            }
            catch (DataAccessException e)
            {
                this._logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(
                    Layers.WEBSERVICES, 
                    Categories.ERROR, 
                    $"Falha de acesso a dados ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", 
                     e.ToString()));
                // Turning data-access failures into a status code is left to the shared helper
                // GetResultFromDataAccessFailure.
                return this.GetResultFromDataAccessFailure(e);
            }
            catch (Exception e)
            {
                this._logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(
                    Layers.WEBSERVICES, 
                    Categories.ERROR, 
                    $"Falha genérica ao  ao obter transação para o usuário {fullPaymentModel?.User.FiscalDocument ?? "NAO DEFINIDO"}", 
                     e.ToString()));
                // Any other exception returns 500, and the exception is passed into
                // InternalServerError.
                return this.InternalServerError(e);
            }
            finally
            {
                // Finaliza o LOG.
                this._logService.BatchRegister(System.Guid.NewGuid().ToString());
            }
        }
         
        /// <summary>
        /// Get the specified payment.
        /// </summary>
        /// <param name="transactionId">ID of the transaction.</param>
        [Route("payments/{transactionId}")]
        public IHttpActionResult Get(string transactionId)
        {
            try
            {
                // The client-header check matches POST's: no header, or a header with no value,
                // returns 401.
                if (!this.Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.INTEGRATION, Categories.WARNING, "Mensagem não autorizada recebida"));
                    return this.Unauthorized(new AuthenticationHeaderValue[0]);
                }

                var client = this.Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (client == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.INTEGRATION, Categories.WARNING, "Mensagem não autorizada recebida"));
                    return this.Unauthorized(new AuthenticationHeaderValue[0]);
                }

                // A blank or whitespace-only transaction id returns 400 before any service call.
                if (string.IsNullOrWhiteSpace(transactionId))
                {
                    return this.BadRequest("SaleTransactionId cannot be null");
                }

                // The lookup passes null for the user id and sets requestToAquirer, so the payment
                // is found by client and transaction id alone. The service result is mapped to the
                // same InstantPaymentResponse shape that POST returns.
                var payment = AutoMapper.Mapper.Map<InstantPaymentResponse>(
                    this._paymentService.GetPayment(
                        client,
                        null,
                        transactionId,
                        requestToAquirer: true));

                return this.Ok(payment);
            }
            catch (DataAccessException ex)
            {
                this._logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(
                    Layers.WEBSERVICES, 
                    Categories.ERROR, 
                    $"Falha de acesso a dados ao obter transação {transactionId}", 
                     ex.ToString()));
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception e)
            {
                this._logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(
                    Layers.WEBSERVICES, 
                    Categories.ERROR, 
                    $"Falha genérica ao  ao obter transação {transactionId}", 
                    e.ToString()));

                // Unlike POST, this generic failure returns 500 without the exception. The
                // exception text goes only into the log entry. The finally block then calls
                // BatchRegister with no identifier.
                return this.InternalServerError();
            }
            finally
            {
                // Finaliza o LOG.
                this._logService.BatchRegister();
            }
        }
    }
}
