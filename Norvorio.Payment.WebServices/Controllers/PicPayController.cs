/*
 * Exposes HTTP POST endpoints that create a payment and return a link or QR code, cancel a
 * payment, check its status and take status notifications by reference id. Each endpoint except
 * the notification one reads the client code from the "Norvorio-Payment-Client" request header and
 * rejects the request with 401 when that header is missing or empty. The create and cancel
 * endpoints open a RestLogs entry before calling the payment service and close it with a summary
 * afterwards, using the id that saveLog returns. Every endpoint collects entries through the
 * injected log service and flushes them in a finally block.
 */
using Norvorio.Payment.WebServices.Models;
using System;
using System.Configuration;
using System.Linq;
using System.Web.Http;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Properties;
using AutoMapper;
using Newtonsoft.Json;
using Logs = Norvorio.Payment.Logs;
using Norvorio.Payment.Services.PicPay.PicPay.Messages;
using Norvorio.Payment.Repositories.Interfaces;
using System.Net;

namespace Norvorio.Payment.WebServices.Controllers
{
    /// <summary>
    /// Combined with each action's Route attribute this yields paths such as
    /// api/picpay/getpaymenturl and api/picpay/cancelpayment.
    /// </summary>
    [RoutePrefix("api/picpay")]
    public class PicPayController : BaseController
    {
        /// <summary>
        /// Services and repository are supplied through the constructor and held for the
        /// controller's lifetime; no action replaces them.
        /// </summary>
        readonly IPaymentService _paymentService;
        readonly IPaymentInformationService _paymentInformationService;
        readonly IUserService _userService;
        readonly IAddressService _addressService;
        /// <summary>
        /// Entries are queued with AddToBatch during a request and sent by BatchRegister in each
        /// action's finally block; the same instance is also passed into GetLinkAndQR.
        /// </summary>
        readonly ILogService _logService;
        readonly ISaleConfigurationRepository _configurationRepository;

        /// <summary>
        /// Only stores the injected dependencies and performs no checks on them.
        /// </summary>
        public PicPayController(
            IPaymentService paymentService,
            IPaymentInformationService paymentInformationService,
            IUserService userService,
            IAddressService addressService,
            ILogService logService,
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
        /// Creates a payment transaction and returns its link, taken from the service's QrCode, in
        /// Init_Point.
        /// </summary>
        [Route("getpaymenturl")]
        [HttpPost]
        public IHttpActionResult GetPaymentUrl([FromBody]PicPayModel paymentModel)
        {
            try
            {
                // The Contains check comes first because HttpHeaders.GetValues throws when the
                // header is absent.
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }
                // FirstOrDefault yields null when the header has no values, which the next check
                // turns into 401.
                var acquirerCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (acquirerCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                // A missing body gives null here, before model validation runs.
                if (paymentModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(Messages.InvalidModel);
                }
                // Fails when the bound PicPayModel breaks its validation rules, and answers 400
                // with the ModelState errors.
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(ModelState);
                }
                var integrationMode = ConfigurationManager.AppSettings["integrationMode"];
                // Only the order id, the amount in cents and the CPF are copied from the request
                // into the transaction.
                var transaction = new PaymentTransaction
                {
                    ClientOrderId = paymentModel.ClientOrderId,
                    ValueInCents = paymentModel.ValueInCents,
                    CPF = paymentModel.CPF,
                };

                // The consumer id for the client code is needed to open the RestLogs entry below.
                var consumerId = _configurationRepository.GetConfiguration(acquirerCode).ConsumerId;

                //iniciar log...
                var objModel = new ObjectModel();
                objModel.Header = Request.Headers.Host.ToString() + "/getpaymenturl";
                objModel.Body = JsonConvert.SerializeObject(transaction);

                var restLog = new RestLogs();
                // saveLog returns the id of the new log entry; it is kept to close the same entry
                // with updLog later.
                long logId = restLog.saveLog(objModel, RestLogs.RequirerType.Applicant, consumerId, 0);
                // The log id travels with the transaction into the payment service call.
                transaction.ApcId = logId;

                var clientMessage = _paymentService.GetLinkAndQR(transaction, acquirerCode, _logService);
                // TransactionId must be set before Mapper.Map runs, otherwise the response model
                // would lack it.
                transaction.TransactionId = clientMessage.Id.ToString();
                var responseMessage = Mapper.Map<PaymentModel>(transaction);
                responseMessage.Init_Point = clientMessage.QrCode;

                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Unknow, Logs.Entities.Enums.Categories.BusinessRule, "Transação finalizada com sucesso.", JsonConvert.SerializeObject(responseMessage)));

                //Encerrar log...
                var objModelUpdate = new ObjectModel();
                objModelUpdate.Header = (Request.Headers.Host.ToString() + "api/picpay/getpaymenturl");
                // The summary joins the values with " / ", e.g. order "A1", sale transaction 9 and
                // mode 2 give "A1 / 9 / 2".
                objModelUpdate.Body = responseMessage.ClientOrderId + " / " +
                                      clientMessage.SaleTransactionId + " / " +
                                      clientMessage.PaymentModeCode;

                // Closes the entry opened at saveLog by passing the same logId, with 0 in the
                // consumer-id position.
                restLog.updLog(objModelUpdate, RestLogs.RequirerType.Applicant, 0, logId);

                // Answers 201 with the route as Location and the mapped model as body.
                return Created("api/picpay/getpaymenturl", responseMessage);

                
            }
            catch (TransactionAlreadyExistsException tex)
            {
                // Only a duplicate transaction becomes a 400 here; any other exception leaves the
                // action after the finally block runs.
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Unknow, Logs.Entities.Enums.Categories.Exception, string.Format("Transação com ID já cadastrado para o adquirente {0}", tex.SaleClientKey), tex.ToString()));
                return BadRequest(tex.Message);
            }
            finally
            {
                // Runs on every exit from the try, including the early 401 and 400 returns, so
                // queued entries are always flushed.
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Same flow as GetPaymentUrl, but the response carries the service's QrCodeImage instead
        /// of the link.
        /// </summary>
        [Route("getpaymentqrcode")]
        [HttpPost]
        public IHttpActionResult GetPaymentQrCode([FromBody]PicPayModel paymentModel)
        {
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }
                var acquirerCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (acquirerCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (paymentModel == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(Messages.InvalidModel);
                }
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(paymentModel), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(ModelState);
                }
                var integrationMode = ConfigurationManager.AppSettings["integrationMode"];
                var transaction = new PaymentTransaction
                {
                    ClientOrderId = paymentModel.ClientOrderId,
                    ValueInCents = paymentModel.ValueInCents,
                    CPF = paymentModel.CPF,
                };

                // Looked up after validation, so rejected requests open no RestLogs entry.
                var consumerId = _configurationRepository.GetConfiguration(acquirerCode).ConsumerId;

                //iniciar log...
                var objModel = new ObjectModel();
                objModel.Header = Request.Headers.Host.ToString() + "getpaymentqrcode";
                objModel.Body = JsonConvert.SerializeObject(transaction);

                var restLog = new RestLogs();
                long logId = restLog.saveLog(objModel, RestLogs.RequirerType.Applicant, consumerId, 0);
                transaction.ApcId = logId;

                // Same service call as the link endpoint; only which returned field is copied into
                // the response differs.
                var clientMessage = _paymentService.GetLinkAndQR(transaction, acquirerCode, _logService);
                transaction.TransactionId = clientMessage.Id.ToString();
                var responseMessage = Mapper.Map<PaymentModel>(transaction);
                responseMessage.QrCodeImage = clientMessage.QrCodeImage;
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Unknow, Logs.Entities.Enums.Categories.BusinessRule, "Transação finalizada com sucesso.", JsonConvert.SerializeObject(responseMessage)));

                //Encerrar log...
                var objModelUpdate = new ObjectModel();
                objModelUpdate.Header = (Request.Headers.Host.ToString() + "api/picpay/getpaymentqrcode");
                // The two consecutive " / " pieces leave an empty slot between CardIdInstantBuy
                // and PaymentModeCode in the stored summary.
                objModelUpdate.Body = responseMessage.ClientOrderId + " / " +
                                      clientMessage.SaleTransactionId + " / " +
                                      clientMessage.TransactionStatusId + " / " +
                                      clientMessage.RegistrationDate + " / " +
                                      clientMessage.OrderKey + " / " +
                                      clientMessage.CtfNsu + " / " +
                                      clientMessage.CardIdInstantBuy + " / " +
                                      " / " +
                                      clientMessage.PaymentModeCode;

                restLog.updLog(objModelUpdate, RestLogs.RequirerType.Applicant, 0, logId);

                return Created("api/picpay/getpaymentqrcode", responseMessage);
            }
            catch (TransactionAlreadyExistsException tex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Unknow, Logs.Entities.Enums.Categories.Exception, string.Format("Transação com ID já cadastrado para o adquirente {0}", tex.SaleClientKey), tex.ToString()));
                return BadRequest(tex.Message);
            }
            finally
            {
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Cancels a payment by transaction id and, on success, updates its stored status.
        /// </summary>
        [Route("cancelpayment")]
        [HttpPost]
        public IHttpActionResult CancelPayment([FromBody]StatusModel payment)
        {
            // TryGetValues is used because this runs before the header checks, so a missing header
            // gives null instead of throwing.
            var acquirerCode = Request.Headers.TryGetValues("Norvorio-Payment-Client", out var acquirerCodes) ? acquirerCodes.FirstOrDefault() : null;
            // When no configuration is found for the code, the consumer id falls back to 0.
            var consumerId = _configurationRepository.GetConfiguration(acquirerCode)?.ConsumerId ?? 0;

            //iniciar log...
            var objModel = new ObjectModel();
            objModel.Header = Request.Headers.Host.ToString() + "/cancelpayment";
            objModel.Body = "TransactionID: " + payment?.TransactionId;

            var restLog = new RestLogs();
            // The log entry is opened before validation, so even requests rejected below leave an
            // entry that is never closed.
            long logId = restLog.saveLog(objModel, RestLogs.RequirerType.Applicant, consumerId, 0);

            PaymentRepository paymentRepository = new PaymentRepository();
            // The transaction id may be null here when the body is missing.
            var paymentDto = paymentRepository.GetPaymentByTransactionId(payment?.TransactionId);

            // A locked payment answers 202 without cancelling; this return is outside the try, so
            // no batch flush happens for it.
            if (paymentDto?.IsLocked == true)
                return StatusCode(HttpStatusCode.Accepted);

            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }
                // Reuses the code read by TryGetValues instead of reading the header again.
                if (acquirerCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (payment == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. O cancelamento/estorno não podera ser realizado", JsonConvert.SerializeObject(payment), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(Messages.InvalidModel);
                }
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. O cancelamento/estorno não podera ser realizado", JsonConvert.SerializeObject(payment), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(ModelState);
                }
                // The RestLogs id is passed into the cancellation call.
                var result = _paymentService.CancelPaymentById(payment.TransactionId, acquirerCode, logId);

                var objModelUpdate = new ObjectModel();
                objModelUpdate.Header = Request.Headers.Host.ToString() + "/cancelpayment";
                // The entry is closed with one of two fixed texts, depending on the result.
                objModelUpdate.Body = result ? "Cancelamento efetuado" : "Cancelamento não feito";

                restLog.updLog(objModelUpdate, RestLogs.RequirerType.Applicant, 0, logId);

                // A successful cancel updates the status with false and answers 200; a failed one
                // answers 404.
                if (result)
                {
                    _paymentService.UpdatePaymentStatusFromNotification(payment.TransactionId, false);
                    return Ok();
                }
                return NotFound();
            }
            catch (Exception ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Unknow, Logs.Entities.Enums.Categories.Exception, "Falha genérica ao  ao obter transações para o usuário", ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Checks a payment's status with the service and marks it from a notification when the
        /// status matches.
        /// </summary>
        [Route("getpaymentstatus")]
        [HttpPost]
        public IHttpActionResult GetPaymentStatus([FromBody]StatusModel payment)
        {
            try
            {
                if (!Request.Headers.Contains("Norvorio-Payment-Client"))
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }
                // Same header handling as the create endpoints; this action opens no RestLogs
                // entry.
                var acquirerCode = Request.Headers.GetValues("Norvorio-Payment-Client").FirstOrDefault();
                if (acquirerCode == null)
                {
                    _logService.AddToBatch(ControllerContext.CreateLogFromContext(Logs.Entities.Enums.Layers.Google, Logs.Entities.Enums.Categories.Infrastructure, "Mensagem não autorizada recebida"));
                    return Unauthorized();
                }

                if (payment == null)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model Não preenchido. Venda não será realizada", JsonConvert.SerializeObject(payment), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(Messages.InvalidModel);
                }
                if (!ModelState.IsValid)
                {
                    _logService.AddToBatch(Log.CreateWarningLog("Model inválido. Venda não será realizada", JsonConvert.SerializeObject(payment), Logs.Entities.Enums.Layers.Google));
                    return BadRequest(ModelState);
                }
                var status = _paymentService.GetStatus(payment.TransactionId, acquirerCode);
                // Only status 'A' leads to the update with true and a 200; any other status
                // answers 404.
                if (status.Status == 'A')
                {
                    _paymentService.UpdatePaymentStatusFromNotification(payment.TransactionId, true);
                    return Ok();
                }
                return NotFound();
            }
            catch (Exception ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Unknow, Logs.Entities.Enums.Categories.Exception, "Falha genérica ao obter transação", ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Updates a payment's status by its reference id.
        /// </summary>
        [Route("receivenotification")]
        [HttpPost]
        public IHttpActionResult ReceiveNotification([FromBody]StatusModel payment)
        {
            try
            {
                // The true value is passed to the service, and the variable is then replaced by
                // the service's return value.
                var result = true;
                // No client header is checked here; a missing body makes payment.referenceId
                // throw, which the catch turns into 500.
                result = _paymentService.UpdatePaymentStatusFromNotificationRef(payment.referenceId, result);

                // A false result from the service answers 500, the same as an exception.
                if (result)
                    return Ok();
                else
                    return InternalServerError();
            }
            catch (Exception ex)
            {
                _logService.AddToBatch(ControllerContext.CreateLogWithResponse(Logs.Entities.Enums.Layers.Unknow, Logs.Entities.Enums.Categories.Exception, "Falha genérica ao obter transação", ex.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister(Guid.NewGuid().ToString());
            }
        }
    }
}
