/*
 * Receives transaction status notifications posted to this endpoint, maps each body to a
 * TransactionNotification and passes it to the payment service's Update. Every outcome is recorded
 * by adding entries to the log service's batch. The finally block flushes that batch once per
 * request, whether the update succeeded or threw. The class-level BasicAuthentication attribute
 * applies to all actions. A second POST route, "mundipagg", answers 200, and the remaining verbs
 * answer 501.
 */
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Attributes;
using Norvorio.Payment.WebServices.Extensions;
using Norvorio.Payment.WebServices.Models;
using Norvorio.Payment.WebServices.Models.WebHook;
using System;
using System.Web.Http;
using AutoMapper;
using System.Net;

namespace Norvorio.Payment.WebServices.Controllers
{
    [BasicAuthentication]
    [RoutePrefix("api/notifications")]
    public class NotificationsController : BaseController
    {
        /// <summary>
        /// Both services are injected. Entries passed to _logService.AddToBatch are held until
        /// BatchRegister is called in the finally block.
        /// </summary>
        private readonly IPaymentService _paymentService;
        private readonly ILogService _logService;

        public NotificationsController(IPaymentService paymentService, ILogService logService)
        {
            _paymentService = paymentService;
            _logService = logService;
        }

        public IHttpActionResult Get()
        {
            return StatusCode(HttpStatusCode.NotImplemented);
        }

        public IHttpActionResult GetById(int id)
        {
            return StatusCode(HttpStatusCode.NotImplemented);
        }

        [HttpPost]
        public IHttpActionResult Post([FromBody] NotificationModel notificationModel)
        {
            try
            {
                // The request entry is queued before mapping, so it is logged even when the
                // mapping or the update throws.
                _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Request, "Status da transação recebida por notificação da Stone"));
                // AutoMapper's static Mapper needs a NotificationModel to TransactionNotification
                // map configured elsewhere. A missing map throws, which ends in the generic catch
                // as 500.
                var notification = Mapper.Map<TransactionNotification>(notificationModel);                

                _paymentService.Update(notification);
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Request,
                    "Atualização do status da notificação ocorreu com sucesso.",
                    "Retornado OK para a Stone."));
                return Ok("OK");
            }
            catch (NoDataFoundException noDataFoundException)
            {
                // Catch clauses are tried in order, so the two typed exceptions must stay above
                // the Exception catch. NoDataFoundException answers 404, while the typed
                // transaction failure below answers 500, the same as the generic case.
                _logService.AddToBatch(this.ControllerContext.CreateFailureLogFromContext(Layers.Web,
                    "Falha genérica ao atualizar status da transação recebida via notificação",
                    noDataFoundException));
                return NotFound();
            }
            catch (StoneTransactionException st)
            {
                _logService.AddToBatch(this.ControllerContext.CreateFailureLogFromContext(Layers.Web,
                    "Falha ao encontrar transação informada pela Stone. Nenhum registro encontrado com essas informações",
                    st));
                return InternalServerError();
            }
            catch (Exception e)
            {
                _logService.AddToBatch(this.ControllerContext.CreateFailureLogFromContext(Layers.Web,
                    "Falha genérica ao atualizar status da transação recebida via notificação",
                    e));
                return InternalServerError();
            }
            finally
            {
                // Runs on every path, including the return inside try, so the queued entries are
                // written once per request.
                _logService.BatchRegister();
            }
        }


        [Route("mundipagg")]
        [HttpPost]
        public IHttpActionResult MundiPagg([FromBody] WebHookModel webHook)
        {
            return Ok();
        }

        [HttpPut]
        public IHttpActionResult Put(int id, [FromBody] string value)
        {
            return StatusCode(HttpStatusCode.NotImplemented);
        }

        [HttpDelete]
        public IHttpActionResult Delete(int id)
        {
            return StatusCode(HttpStatusCode.NotImplemented);
        }
    }
}
