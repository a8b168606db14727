/*
 * Turns a DataAccessException into an HTTP result: a positive ErrorCode gives 400 carrying the
 * exception message, zero or negative a bare 500.
 */
using Norvorio.Payment.DataAccess;
using System.Web.Http;
using System.Web.Http.Results;

namespace Norvorio.Payment.WebServices.Extensions
{
    public static class ApiControllerExtension
    {
        public static IHttpActionResult GetResultFromDataAccessFailure(this ApiController controller, DataAccessException dataAccessException)
        {
            if (dataAccessException.ErrorCode > 0)
                return new BadRequestErrorMessageResult(dataAccessException.Message, controller);

            return new InternalServerErrorResult(controller);
        }
    }
}
