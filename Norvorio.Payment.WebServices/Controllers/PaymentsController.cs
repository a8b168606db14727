/*
 * Serves a user's payments: listing them, fetching one by transaction id or by the client's order
 * id, creating a payment, and cancelling one. The value of the Norvorio-Payment-Client header is
 * passed to every payment service call to scope it to that client. Each action queues entries in
 * the injected log service and flushes them in a finally block; Post and Delete pass a fresh GUID
 * string to BatchRegister. Results are converted between service entities and web models with
 * AutoMapper. Typed exceptions from the service become 404, 400 or the data-access helper's
 * result, and anything else becomes 500.
 */
using AutoMapper;
using Newtonsoft.Json;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Attributes;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Properties;
using log4net;
using log4net.Config;
using System.Web.Http;
using System.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// The {userId} segment of the prefix binds to the userId parameter of every action as a
    /// string.
    /// </summary>
    [RoutePrefix("api/users/{userId}/payments")]
    public class PaymentsController : BaseController
    {
        private readonly IPaymentService _paymentService;
        private readonly ILogService _logService;
        /// <summary>
        /// log4net logger created for each controller instance and handed to the payment service
        /// through setLog.
        /// </summary>
        private readonly log4net.ILog _log;

        public PaymentsController(IPaymentService paymentService, ILogService logService)
        {
            _paymentService = paymentService;
            _logService = logService;
            // MethodBase.GetCurrentMethod().DeclaringType resolves to PaymentsController, so the
            // logger is named after this controller type.
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // Set in the constructor so the service already holds the logger when any action calls
            // it.
            _paymentService.setLog(_log);
        }

        [Route("")]
        [HttpGet]
        public IHttpActionResult Get(string userId)
        {
            // A missing header returns 403 before the try, so no entry is queued and BatchRegister
            // is not called.
            var paymentClient = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out var clientValues) ? clientValues.FirstOrDefault() : null;
            if (paymentClient == null)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            try
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Request, $"Obtendo transações para o usuário {userId}"));
                var transactions = _paymentService.GetPayments(paymentClient, userId);
                // An empty sequence is reported as 404 with a warning entry rather than as 200
                // with an empty list.
                if(!transactions.Any())
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Warn, $"Nenhuma transações encontrada para o usuário ID {userId}", "Resposta enviada ao usuário 404"));
                    return NotFound();
                }

                // The whole sequence is mapped at once, and the serialized model is logged as the
                // response body before it is returned.
                var model = Mapper.Map<IEnumerable<TransactionModel>>(transactions);
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Request, $"transações obtidas com sucesso para o usuário ID {userId}", JsonConvert.SerializeObject(model)));
                return Ok(model);
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha de acesso a dados ao obter lista de transações para o usuário {userId}", ex.ToString()));
                // The HTTP result for a data-access failure is chosen by the shared extension; the
                // log entry keeps the full exception text.
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha genérica ao  ao obter lista de transações para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally{
                _logService.BatchRegister();
            }
        }

        [Route("{id}")]
        [HttpGet]
        public IHttpActionResult GetByUserId(string userId, string id)
        {            
            // Same header rule as Get: without the client header the action answers 403 and logs
            // nothing.
            var paymentClient = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out var clientValues) ? clientValues.FirstOrDefault() : null;
            if (paymentClient == null)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            try
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Request, $"Obtendo transação {id} para o usuário {userId}"));
                // A null result and a NoDataFoundException both end as 404, but only the null path
                // writes a warning entry.
                var transaction = _paymentService.GetPayment(paymentClient, userId, id);
                if(transaction == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Warn, $"Nenhuma transação encontrada com ID {id} para o usuário ID {userId}", "Resposta enviada ao usuário 404"));
                    return NotFound();
                }

                var model = Mapper.Map<TransactionModel>(transaction);
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Request, $"Transação {id} obtida com sucesso para o usuário ID {userId}", JsonConvert.SerializeObject(model)));
                return Ok(model);
            }
            catch (NoDataFoundException)
            {
                // No entry is added here, yet the finally block still flushes the request entry
                // queued above.
                return NotFound();
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha de acesso a dados ao obter transação {id} para o usuário {userId}", ex.ToString()));
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha genérica ao  ao obter transação {id} para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally{
                _logService.BatchRegister();
            }
        }


        [Route("clientNsu/{id}")]
        [HttpGet]
        public IHttpActionResult GetByClientNsu(string userId, string id)
        {
            var paymentClient = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out var clientValues) ? clientValues.FirstOrDefault() : null;
            if (paymentClient == null)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            try
            {
                // The request entry is queued before userId may be replaced, so it shows the
                // userId as it came from the route.
                _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Request, $"Obtendo transação pelo ID do pedido {id} para o usuário {userId}"));
                
                // A userId of "0" is replaced by the user the service finds for this client and
                // order id before the fetch. For example, api/users/0/payments/clientNsu/A1
                // resolves the owner of order A1, and that user then appears in the fetch and in
                // every later log message.
                if (userId == "0")
                {
                    userId = _paymentService.GetUserByClientNsu(paymentClient, id);
                }

                // Null fills the transaction-id argument that GetByUserId supplies, and the order
                // id goes in the argument after it, so this lookup is by order id.
                var transaction = _paymentService.GetPayment(paymentClient, userId, null, id);

                if (transaction == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Warn, $"Nenhuma transação encontrada com ID {id} para o usuário ID {userId}", "Resposta enviada ao usuário 404"));
                    return NotFound();
                }
                    
                var model = Mapper.Map<TransactionModel>(transaction);
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Request, $"Transação {id} obtida com sucesso para o usuário ID {userId}", JsonConvert.SerializeObject(model)));
                return Ok(model);
            }
            catch (NoDataFoundException)
            {
                // A NoDataFoundException thrown by either the user lookup or the fetch ends here
                // as 404, with no failure entry.
                return NotFound();
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha de acesso a dados ao obter transação {id} para o usuário {userId}", ex.ToString()));
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha genérica ao  ao obter transação {id} para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally{
                _logService.BatchRegister();
            }
        }


        [Route("")]
        [HttpPost]
        public IHttpActionResult Post(string userId, [FromBody] PaymentModel paymentModel)
        {
            try
            {
                // HttpHeaders.GetValues throws InvalidOperationException when the header is
                // absent. Because the call is inside the try, that case ends in the generic catch
                // as 500, not the 403 the GET actions return.
                var paymentClient = this.Request.Headers.GetValues("Norvorio-Payment-Client").First();
                _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Request, $"Iniciando solicitação de crédito pela autorizadora {paymentClient} para o usuário {userId}"));

                // A missing body binds as null, so it is checked before ModelState and gets the
                // InvalidModel message.
                if (paymentModel == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Warn, $"Modelo vazio na transação do usuário {userId}"));
                    return BadRequest(Messages.InvalidModel);
                }
                else if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Warn, $"Modelo inválido na transação do usuário  {userId}", JsonConvert.SerializeObject(paymentModel)));
                    // The binder's per-field validation errors are returned as the 400 body, and
                    // the rejected model is logged serialized.
                    return BadRequest(ModelState);
                }

                var paymentTransaction = Mapper.Map<PaymentTransaction>(paymentModel);
                // Include is given the same log service instance that this action flushes in
                // finally. The next line maps paymentTransaction after Include has run, so any
                // values Include sets on it appear in the response.
                _paymentService.Include(userId, paymentClient, paymentTransaction, _logService);
                var paymentResponseModel = Mapper.Map<PaymentModel>(paymentTransaction);

                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Request, $"Transação finalizada com sucesso.", JsonConvert.SerializeObject(paymentResponseModel)));
                // The Location path is built from the route userId and the TransactionId of the
                // request model, not from the mapped response.
                return Created($"api/users/{userId}/payments/{paymentModel.TransactionId}", paymentResponseModel);
            }
            catch (TransactionAlreadyExistsException ex)
            {
                // TransactionAlreadyExistsException answers 400 with its message; SaleClientKey is
                // used only in the log text.
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Transação com ID já cadastrado para o adquirente {ex.SaleClientKey}", ex.ToString()));
                return BadRequest(ex.Message);
            }
            catch (NoDataFoundException nda)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha ao encontrar informações vinculadas a transação para o usuário {userId}", nda.ToString()));
                // Unlike the GET actions, missing related data here answers 400 with the exception
                // message rather than 404.
                return BadRequest(nda.Message);
            }
            catch (StoneTransactionException st)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha {st.Category} ao realizar transação para o usuário {userId}", st.ToString()));
                
                // Without structured Error details, only the exception message is returned.
                if (st.Error == null) 
                    return BadRequest(st.Message);

                // Builds a ModelStateDictionary keyed by ErrorField, so this 400 body has the same
                // shape as the ModelState failure above. Repeated fields accumulate: two items for
                // CardNumber give one key holding two messages.
                var modelState = new System.Web.Http.ModelBinding.ModelStateDictionary();
                foreach (var item in st.Error.ErrorItems)
                {
                    // Reuses an existing entry so the indexer assignment below does not replace
                    // earlier messages for the same field.
                    var itemState = modelState.ContainsKey(item.ErrorField) ? modelState[item.ErrorField] : new System.Web.Http.ModelBinding.ModelState();
                    itemState.Errors.Add(item.Description);
                    modelState[item.ErrorField] = itemState;
                }
                return BadRequest(modelState);                
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha de acesso a dados ao obter transação para o usuário {userId}", ex.ToString()));
                // Data-access failures are handled by the same helper as in the GET actions, after
                // the exception text is logged.
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha genérica ao  ao obter transação para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally{
                // Flushes the batch with a newly generated GUID string on every exit path, so each
                // call passes a distinct value.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        [Route("{id}")]
        [HttpPut]
        public IHttpActionResult Put(string userId, string id, [FromBody] PaymentModel paymentModel)
        {
            return StatusCode(HttpStatusCode.NotImplemented);
        }

        [Route("{id}")]
        [HttpDelete]
        public IHttpActionResult Delete(string userId, string id)
        {            
            IEnumerable<string> clientValues;
            // Same header rule as the GET actions, written with an explicitly declared out
            // variable.
            var paymentClient = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out clientValues) ? clientValues.FirstOrDefault() : null;
            if(paymentClient == null)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // amount stays 0 and is passed unchanged to Cancel; nothing in this action reads
                // it from the request.
                long amount = 0;
                _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Request, $"Iniciando solicitação de cancelamento do pedido {id} pela autorizadora {paymentClient} para o usuário {userId}"));
                _paymentService.Cancel(paymentClient, userId, id, amount);
                // Answers 202 as soon as Cancel returns without throwing. Only the request entry
                // is queued; no success entry is added.
                return StatusCode(HttpStatusCode.Accepted);
            }
            catch (NoDataFoundException nda)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha ao encontrar informações vinculadas a transação {paymentClient} para o usuário {userId}", nda.ToString()));
                // Missing data and the typed transaction failure below both answer 400 with the
                // exception message, with no per-field breakdown as in Post.
                return BadRequest(nda.Message);
            }
            catch (StoneTransactionException st)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha {st.Category} ao realizar transação {paymentClient} para o usuário {userId}", st.ToString()));
                return BadRequest(st.Message);
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha de acesso a dados ao obter transação {paymentClient} para o usuário {userId}", ex.ToString()));
                // The log text here interpolates paymentClient where the other actions use a
                // transaction id, so the entry names the client header value.
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure, $"Falha genérica ao  ao obter transação {paymentClient} para o usuário {userId}", e.ToString()));
                return InternalServerError();
            }
            finally{
                // As in Post, a new GUID string is passed to BatchRegister on every exit path.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }
    }
}
