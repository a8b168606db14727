/*
 * Returns the error list the payment service holds for a transaction, identified by the caller's
 * order id and scoped to the client named in the Norvorio-Payment-Client header. The header is
 * read before any logging. Otherwise, the request and any failure are queued in the log service's
 * batch and flushed in the finally block. Data-access failures become whatever
 * GetResultFromDataAccessFailure returns, any other exception becomes 500, and the other verbs
 * answer 501.
 */
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.WebServices.Attributes;
using Norvorio.Payment.WebServices.Extensions;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Linq;

namespace Norvorio.Payment.WebServices.Controllers
{
    [RoutePrefix("api/paymentDetails")]
    public class PaymentDetailsController : BaseController
    {
        private readonly IPaymentService _paymentService;
        private readonly ILogService _logService;

        public PaymentDetailsController(IPaymentService paymentService, ILogService logService)
        {
            _paymentService = paymentService;
            _logService = logService;
        }

        [Route("clientNsu/{clientOrderId}")]
        [HttpGet]
        public IHttpActionResult GetByClientNsu(string clientOrderId)
        {
            // TryGetValues avoids the exception that GetValues throws for an absent header. When
            // the header appears more than once, only its first value is used.
            var paymentClient = this.Request.Headers.TryGetValues("Norvorio-Payment-Client", out var clientValues) ? clientValues.FirstOrDefault() : null;
            if (paymentClient == null)
            {
                // Returned before the try, so BatchRegister is never called and no log entry
                // exists for this request.
                return StatusCode(HttpStatusCode.Forbidden);
            }
            try
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogFromContext(Layers.Web, Categories.Request,
                    $"Solicitação de detalhes da transação solicitados."));

                // Whatever the service returns, including an empty collection, is sent with 200;
                // this action has no 404 branch.
                var errors = _paymentService.GetTransactionError(paymentClient, clientOrderId);
                return Ok(errors);
            }
            catch (DataAccessException dataAccess)
            {
                // The exception text is stored in the response slot of the log entry, while the
                // HTTP response itself comes from the shared extension.
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure,
                    $"Falha de acesso a dados ao obter lista de erros para a transação {clientOrderId}",
                    dataAccess.ToString()));
                return this.GetResultFromDataAccessFailure(dataAccess);
            }
            catch (Exception e)
            {
                _logService.AddToBatch(this.ControllerContext.CreateLogWithResponse(Layers.Web, Categories.Failure,
                    $"Falha genérica ao  ao obter lista de erros para a transação {clientOrderId}",
                    e.ToString()));
                return InternalServerError();
            }
            finally
            {
                _logService.BatchRegister();
            }
        }

        [HttpGet]
        public IHttpActionResult GetById(int id)
        {
            return StatusCode(HttpStatusCode.NotImplemented);
        }

        [HttpPost]
        public IHttpActionResult Post([FromBody] string value)
        {
            return StatusCode(HttpStatusCode.NotImplemented);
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
