/*
 * Exposes Web API endpoints under api/mercadopago that create Pix and checkout payments, answer
 * status queries, receive payment notifications and list a client's transactions for a period.
 * Most actions first require a Norvorio-Payment-Client header, whose first value identifies the
 * client to the payment service and the sale configuration; the notification action reads no
 * header and identifies the payment by the id in its query string. The two creating actions record
 * the incoming transaction with RestLogs before calling the payment service, keep the returned log
 * id on the transaction, and update that same log row with the response afterwards. The
 * confirmation flows fetch the payment status and, when it is "approved", update the stored
 * transaction through UpdatePaymentStatusFromNotification. Every action collects entries in the
 * injected log service and hands the batch over in a finally block, so this runs on success, early
 * return and exception alike.
 */
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.Cielo;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Properties;
using AutoMapper;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Collections.Generic;
using System.Linq;
using Norvorio.Payment.Services.MercadoPago;
using Norvorio.Payment.Services.Entities;
using Newtonsoft.Json;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// Controller para operações com transações de pagamento
    /// </summary>
    [RoutePrefix("api/mercadopago")]
    public class MercadoPagoController : BaseController
    {
        
        private readonly IPaymentService _paymentService;
        private readonly IPaymentInformationService _paymentInformationService;
        private readonly IUserService _userService;
        private readonly IAddressService _addressService;
        /// <summary>
        /// Shared by all the actions of a request: entries are collected with AddToBatch and passed
        /// on with BatchRegister in each action's finally block.
        /// </summary>
        private readonly ILogService _logService;
        /// <summary>
        /// Maps the client header value to a SalesConfiguration, whose ConsumerId is stored with
        /// the request log rows.
        /// </summary>
        private readonly ISaleConfigurationRepository _configurationRepository;


        /// <summary>
        /// Dependencies are injected here and held in readonly fields; RestLogs and
        /// MercadoPagoService, by contrast, are created inline inside the actions.
        /// </summary>
        public MercadoPagoController(IPaymentService paymentService, IPaymentInformationService paymentInformationService, IUserService userService, IAddressService addressService, ILogService logService, ISaleConfigurationRepository configurationRepository)
        {
            _paymentService = paymentService;
            _paymentInformationService = paymentInformationService;
            _userService = userService;
            _addressService = addressService;
            _logService = logService;
            _configurationRepository = configurationRepository;

        }

        #region V3
        /// <summary>
        /// Insere uma nova transação de pagamento com o método Pix
        /// </summary>
        /// <param name="paymentModel">Dados do pagamento</param>
        /// <response code="201">Transação autorizada.</response>
        /// <response code="400">Modelo de transação inválido.</response>
        /// <response code="401">Não autorizado</response>        
        /// <response code="500">Falha interna.</response>
        [Route("pix")]
        [HttpPost]
        public IHttpActionResult Pix([FromBody] PixPaymentModel paymentModel)
        {
            // The try spans the whole action so the finally block registers the log batch on every
            // exit, including the 401 and 400 returns; only TransactionAlreadyExistsException is
            // caught, and any other exception leaves the action after the batch is registered.
            try
            {
                _logService.AddToBatch(Log.CreateDebugLog("passo 1 - Entrou no Endpoint Pix ", "", Layers.WebService, null));

                // Requests without the client header are refused with 401 before the body is
                // looked at; the same check guards every action except the notification endpoint.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }

                // Only the first value of the header is used; any further values are ignored.
                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                // Null here means the header exists but GetValues produced no values, which is
                // treated the same as a missing header.
                if (client == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }


                // A missing body binds to null, which ModelState alone may not flag, so the null
                // check runs before the validation check.
                if (paymentModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Layers.AntiCorruption));

                    return BadRequest(Messages.InvalidModel);
                }

                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Layers.AntiCorruption));

                    return BadRequest(ModelState);
                }

                // The transaction is built by hand from the request, copying the order id, amount
                // and the payer's name, email and identification type and number.
                var paymentTransaction = new PaymentTransaction();

                paymentTransaction.ClientOrderId = paymentModel.ClientOrderId;
                paymentTransaction.ValueInCents = paymentModel.ValueInCents;
                paymentTransaction.Name = paymentModel.Payer.Name;
                paymentTransaction.Email = paymentModel.Payer.Email;
                paymentTransaction.DocType = paymentModel.Payer.Identification.Type;
                paymentTransaction.CPF = paymentModel.Payer.Identification.Number;

                //Captura do consumerId
                SalesConfiguration config = _configurationRepository.GetConfiguration(client);
                // The configuration found for the client header value supplies the ConsumerId
                // written with the request log row.
                _logService.AddToBatch(Log.CreateDebugLog("passo 4 - Pegou as Configurações:  " + config.ConsumerId, "", Layers.WebService, null));

                long cId = config.ConsumerId;

                // ** INICIO - Salva o objeto de entrada no banco de logs **
                ObjectModel om = new ObjectModel();
                // The log header is the request's Host value followed by the fixed route path of
                // this action.
                om.Header = Request.Headers.Host.ToString() + "/api/mercadopago/pix";
                // The body is serialized before ApcId and TransactionId are assigned, so the
                // logged request shows them at their default values.
                om.Body = Newtonsoft.Json.JsonConvert.SerializeObject(paymentTransaction);
                RestLogs rl = new RestLogs();
                // saveLog returns the id of the new log row; it is kept as ApcId so the payment
                // created next is linked to this request log, and the same id is used later by
                // updLog to attach the response.
                long logId = rl.saveLog(om, RestLogs.RequirerType.Applicant, cId, 0);
                paymentTransaction.ApcId = logId;
                // ** FIM - Salva o objeto de entrada no banco de logs **
               _logService.AddToBatch(Log.CreateDebugLog("passo 5 - Iniciando a transação:  ", "", Layers.WebService, null));

                // Include receives the transaction, its TerminalId, the client key and this
                // request's log service, and returns an object with the generated Id and the Pix
                // QR code data.
                var transaction = _paymentService.Include(paymentTransaction, paymentTransaction.TerminalId, client, _logService);
                _logService.AddToBatch(Log.CreateDebugLog("passo 6 - Finalizada a transação:  ", "", Layers.WebService, null));
                // The service's Id is copied back as a string so both the mapped response and the
                // Location URL carry it.
                paymentTransaction.TransactionId = transaction.Id.ToString();
                
                // The QR code text and image are set on the mapped model from the service result
                // after mapping.
                var result = Mapper.Map<PaymentModel>(paymentTransaction);
                result.QrCode = transaction.QrCode;
                result.QrCodeImage = transaction.QrCodeImage;

                _logService.AddToBatch(Log.CreateDebugLog("passo 7 - Result: " + JsonConvert.SerializeObject(result), "", Layers.WebService, null));

                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Debug,
                    "Transação finalizada com sucesso.", JsonConvert.SerializeObject(result)));

                // ** INICIO - Salva o objeto de saída no banco de logs **
                ObjectModel om2 = new ObjectModel();
                om2.Header = Request.Headers.Host.ToString() + "/api/mercadopago/pix";
                om2.Body = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                // Writes the serialized response into the row created by saveLog, found through
                // logId; it runs after the response has been logged and just before the 201 is
                // returned.
                rl.updLog(om2, RestLogs.RequirerType.Applicant, 0, logId);
                // ** FIM **
                return Created(string.Format("api/mercadopago/pix/{0}/{1}", paymentTransaction.TerminalId,
                    paymentTransaction.TransactionId), result);

            }
            catch (TransactionAlreadyExistsException ex)
            {
                // A duplicate order id for the client ends as 400 with the exception message; the
                // log entry names the client key carried by the exception.
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                    string.Format("Transação com ID já cadastrado para o adquirente {0}", ex.SaleClientKey), ex.ToString()));

                return BadRequest(ex.Message);
            }
            finally
            {
                // A fresh GUID string is passed on each call, whereas the confirmation actions
                // pass null.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }
        #endregion

       

        #region NOVO - Pix MP
        /// <summary>
        /// Recebe a notificação de pagamento e confirma a transação aprovada
        /// </summary>
        /// <param name="topic">Tópico da notificação</param>
        /// <param name="id">Id do pagamento</param>
        /// <response code="200">Notificação processada.</response>
        /// <response code="404">Pagamento não encontrado.</response>
        /// <response code="500">Falha interna.</response>
        [Route("pix/recieveconfirmation")]
        [HttpPost]
        public IHttpActionResult ReceiveConfirmation([FromUri] string topic, long id)
        {
            // Logged before the try, so every notification is recorded even when the status lookup
            // throws.
            _logService.AddToBatch(Log.CreateDebugLog($"ReceiveConfirmation -> Topic: {topic} | Id: {id}", "", Layers.WebService, null));

            try
            {
                // Created per request rather than injected; this one instance reads the payment
                // status, notifies the client and updates the stored status.
                MercadoPagoService mp = new MercadoPagoService();
                // The numeric payment id from the query string is passed as text, with the fixed
                // label Confirmation, to fetch the payment's status together with the linked
                // transaction id.
                var paymentStatus = mp.GetPaymentWithStatus(id.ToString(), _logService, "Confirmation");
                _logService.AddToBatch(Log.CreateDebugLog($"ReceiveConfirmation -> Topic: {topic} | Id: {id} | GetPaymentWithStatus: {JsonConvert.SerializeObject(paymentStatus)}", "", Layers.WebService, null));

                // Without a result or a linked transaction id there is nothing to update, so the
                // notification is answered with 404.
                if (paymentStatus == null || paymentStatus.transactionId == null)
                {
                    return NotFound();
                }

                // Only the exact lowercase string approved leads to work; any other status, for
                // example pending, falls through to 200 with nothing changed.
                if (paymentStatus.status == "approved")
                {
                    // The client is notified before the stored status is updated; if ClientNotify
                    // throws, the update does not run and the handlers below answer with the
                    // data-access result or 500.
                    mp.ClientNotify(paymentStatus.transactionId, _logService);
                    _logService.AddToBatch(Log.CreateDebugLog($"ReceiveConfirmation -> Topic: {topic} | Id: {id} | TransactionId: {paymentStatus.transactionId} | ClientNotify", "", Layers.WebService, null));

                    mp.UpdatePaymentStatusFromNotification(paymentStatus.transactionId, true);
                    _logService.AddToBatch(Log.CreateDebugLog($"ReceiveConfirmation -> Topic: {topic} | Id: {id} | TransactionId: {paymentStatus.transactionId} | UpdatePaymentStatusFromNotification", "", Layers.WebService, null));
                }

                return Ok();
            }
            catch (DataAccessException ex)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                    "Falha de acesso a dados ao obter transações para o usuário", ex.ToString()));

                // Data-access failures are turned into a response by the shared helper instead of
                // a fixed status code.
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception ex)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                    "Falha genérica ao obter transações para o usuário", ex.ToString()));

                // Any other failure becomes a bare 500 with no details in the body.
                return InternalServerError();
            }
            finally
            {
                // null is passed here, unlike the GUID passed by the creating actions.
                _logService.BatchRegister(null);
            }
        }
        #endregion



        /// <summary>
        /// Obtém status da confirmação
        /// </summary>
        /// <param name="TransactionId">id da transação</param>
        /// <response code="200">Transação processada.</response>
        /// <response code="400">Modelo de transação inválido.</response>
        /// <response code="500">Falha interna.</response>
        [Route("pix/getconfirmation")]
        [HttpPost]
        public IHttpActionResult GetConfirmation([FromBody] MPIPNNotification TransactionId)
        {
            // As in the other actions, the try covers the header checks so the finally block
            // registers the batch on every early return.
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");

                    return Unauthorized();
                }

                // An id that is null, empty or only whitespace is rejected with 400.
                if (string.IsNullOrWhiteSpace(TransactionId.id))
                {
                    LogWrite($"Return: SaleTransactionId cannot be null");
                    return BadRequest("SaleTransactionId cannot be null");
                }

                // The stored payment is looked up by the id taken from the body.
                var transaction = _paymentService.GetPayment(TransactionId.id);

                var result = Mapper.Map<InstantPaymentResponse>(transaction);

                // A missing payment gives 404.
                if (transaction == null)
                {
                    return NotFound();
                }

                // Status is compared with the char literals 'I' and 'A'; 'I' and every status
                // other than 'A' with Success set end as 500, so a caller cannot tell these cases
                // apart by status code.
                if (transaction.Status.Equals('I'))
                {
                    return InternalServerError();
                }
                else if (transaction.Status.Equals('A') && transaction.Success)
                {
                    // Only status 'A' together with Success yields 200, with an empty body.
                    return Ok();
                }
                else
                {
                    return InternalServerError();
                }
            }
            catch (DataAccessException ex)
            {
                LogWrite($"Falha de acesso a dados ao obter transação {TransactionId.id}");
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                    string.Format("Falha de acesso a dados ao obter transação {0}", TransactionId.id), ex.ToString()));

                // Data-access failures go through the same helper as in the notification action.
                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception ex)
            {
                LogWrite($"Falha genérica ao  ao obter transação {TransactionId}");
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                   string.Format("Falha genérica ao  ao obter transação {0}", TransactionId), ex.ToString()));

                // Other failures end as a bare 500.
                return InternalServerError();
            }
            finally
            {
                // The batch is registered with null, as in the other confirmation actions.
                _logService.BatchRegister(null);
            }
        }

        /// <summary>
        /// Obtém classificação da confirmação de pagamento
        /// </summary>
        /// <param name="TransactionId">id da transação</param>
        /// <response code="200">Transação processada.</response>
        /// <response code="400">Modelo de transação inválido.</response>
        /// <response code="500">Falha interna.</response>
        [Route("pix/getpaymentconfirmation")]
        [HttpPost]
        public IHttpActionResult GetPaymentConfirmation([FromBody] MPIPNNotification TransactionId)
        {
            
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));
                    LogWrite("Mensagem não autorizada recebida");

                    return Unauthorized();
                }

                // The null-conditional access sends a missing body to the same 400 as a blank id
                // instead of throwing.
                if (string.IsNullOrWhiteSpace(TransactionId?.id))
                {
                    LogWrite($"Return: SaleTransactionId cannot be null");
                    return BadRequest("SaleTransactionId cannot be null");
                }

                // Fetches the payment status for this client as a plain string, through the
                // injected payment service rather than an inline MercadoPago service.
                var paymentStatus = _paymentService.GetPaymentConfirmationFromMP(TransactionId.id, client);

                // On approved the stored transaction is updated in the same way as in the
                // notification action, with the flag true.
                if (paymentStatus == "approved")
                {
                    _paymentService.UpdatePaymentStatusFromNotification(TransactionId.id, true);
                }

                // The status is requested a second time after any update; this return value is
                // discarded and the response carries the first reading.
                _paymentService.GetPaymentConfirmationFromMP(TransactionId.id, client);

                // Any status, approved or not, is returned with 200 as the body, so callers must
                // inspect the string.
                return Ok(paymentStatus);
            }
            catch (DataAccessException ex)
            {
                LogWrite($"Falha de acesso a dados ao obter transação {TransactionId?.id}");
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                    string.Format("Falha de acesso a dados ao obter transação {0}", TransactionId?.id), ex.ToString()));

                return this.GetResultFromDataAccessFailure(ex);
            }
            catch (Exception ex)
            {
                LogWrite($"Falha genérica ao obter transação {TransactionId?.id}");
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                   string.Format("Falha genérica ao  ao obter transação {0}", TransactionId?.id), ex.ToString()));

                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister(null);
            }
        }

        #region MPCheckout
        /// <summary>
        ///  Registra a transação no MP, retornando o link para o cliente.
        /// </summary>
        /// <param name="paymentModel">Dados do pagamento</param>
        /// <response code="201">Transação Criada.</response>
        /// <response code="400">Modelo de transação inválido.</response>
        /// <response code="500">Falha interna.</response>
        [Route("mpcheckout")]
        [HttpPost]
        public IHttpActionResult MPCheckout([FromBody] PixPaymentModel paymentModel)
        {
            // The try covers the header and model checks so the log batch is registered on every
            // exit.
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }


                // A missing body binds to null, so it is checked before ModelState.
                if (paymentModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Layers.AntiCorruption));

                    return BadRequest(Messages.InvalidModel);
                }

                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Layers.AntiCorruption));

                    return BadRequest(ModelState);
                }

                // Only the amount and client order id are copied; unlike the Pix action, no payer
                // data is passed to the service.
                var paymentTransaction = new PaymentTransaction();

                paymentTransaction.ValueInCents = paymentModel.ValueInCents;
                paymentTransaction.ClientOrderId = paymentModel.ClientOrderId;

                //Captura do consumerId
                long cId = _configurationRepository.GetConfiguration(client).ConsumerId;

                // ** INICIO - Salva o objeto de entrada no banco de logs **
                ObjectModel om = new ObjectModel();
                om.Header = Request.Headers.Host.ToString() + "/api/mercadopago/mpcheckout";
                // The logged body holds the bare transaction, before ApcId is assigned.
                om.Body = Newtonsoft.Json.JsonConvert.SerializeObject(paymentTransaction);
                RestLogs rl = new RestLogs();
                // The returned row id links the registered transaction to this log entry and is
                // reused by updLog below.
                long logId = rl.saveLog(om, RestLogs.RequirerType.Applicant, cId, 0);
                paymentTransaction.ApcId = logId;
                // ** FIM - Salva o objeto de entrada no banco de logs **

                var transaction = _paymentService.Register(paymentTransaction, client, _logService);

                // Register returns the created record's Id and an InitPoint, which are copied onto
                // the transaction so that mapping can pick them up.
                paymentTransaction.TransactionId = transaction.Id.ToString();
                paymentTransaction.Init_point = transaction.InitPoint;

                var result = Mapper.Map<PaymentModel>(paymentTransaction);

                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Debug,
                    "Transação finalizada com sucesso.", JsonConvert.SerializeObject(result)));

                // ** INICIO - Salva o objeto de saída no banco de logs **
                ObjectModel om2 = new ObjectModel();
                om2.Header = Request.Headers.Host.ToString() + "/api/mercadopago/mpcheckout";
                om2.Body = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                // Writes the serialized response into the log row created by saveLog, found
                // through logId.
                rl.updLog(om2, RestLogs.RequirerType.Applicant, 0, logId);
                // ** FIM - Salva o objeto de saída no banco de logs **

                return Created(string.Format("api/mercadopago/mpcheckout"), result);

            }
            catch (TransactionAlreadyExistsException ex)
            {
                // A duplicate order id for the client ends as 400 with the exception message.
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.WebService, Categories.Error,
                    string.Format("Transação com ID já cadastrado para o adquirente {0}", ex.SaleClientKey), ex.ToString()));

                return BadRequest(ex.Message);
            }
            finally
            {
                // Registers the collected entries under a fresh GUID string.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Gera o relatório de transações no determinado período.
        /// </summary>
        /// <param name="reportModel">Período do relatório</param>
        /// <response code="201">Relatório gerado.</response>
        /// <response code="400">Período inválido.</response>
        /// <response code="500">Falha interna.</response>
        [Route("getreport")]
        [HttpPost]
        public IHttpActionResult GetReport([FromBody] ReportFilter reportModel)
        {
            // Unlike the other actions, every exception, including one raised by a missing body,
            // is caught by a single handler that returns 500 with the exception, and nothing is
            // added to the log batch for it.
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }

                var client = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();

                if (client == null)
                {
                    _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.AntiCorruption, Categories.Warning, "Mensagem não autorizada recebida"));

                    return Unauthorized();
                }


                // Both dates are only checked for being present; they stay strings and are passed
                // to the service as received.
                if (string.IsNullOrWhiteSpace(reportModel.InitDate) || string.IsNullOrWhiteSpace(reportModel.EndDate))
                {
                    LogWrite($"Return: Both dates cannot be null");
                    return BadRequest("Both dates cannot be null");
                }

                // The report covers the client named by the header, for the period given in the
                // body.
                var reports = _paymentService.GenerateTransactionReport(reportModel.InitDate, reportModel.EndDate, client);

                // Null gives 404, while an empty result still returns 201 with an empty list.
                if (reports == null)
                {
                    return NotFound();
                }

                // Materialized once so Count and indexing below do not enumerate the service
                // result again.
                var listReports = reports.ToList();

                var results = new List<TransactionReportModel>();

                // Each record is copied field by field into a TransactionReportModel: Id becomes
                // TransactionId and AmmountInCents becomes AmountInCents, with RegistrationDate
                // and Success kept.
                for (int i = 0; i < listReports.Count; i++)
                {
                    var result = new TransactionReportModel();
                    result.TransactionId = listReports[i].Id;
                    result.RegistrationDate = listReports[i].RegistrationDate;
                    result.AmountInCents = listReports[i].AmmountInCents;
                    result.Success = listReports[i].Success;

                    results.Add(result);
                }

                // The report is returned with 201 and a fixed Location path.
                return Created(string.Format("api/mercadopago/getreports"), results);

            }
            catch (Exception ex)
            {
                // The exception is handed to InternalServerError, so the 500 carries it rather
                // than an empty body.
                return InternalServerError(ex);
            }
            finally
            {
                // Registers the batch under a fresh GUID string, as the creating actions do.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }


        #endregion
    }
}
