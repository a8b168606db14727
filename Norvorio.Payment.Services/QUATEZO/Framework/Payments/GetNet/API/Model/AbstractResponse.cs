/*
 * Abstract base for response models, holding a success flag, error message, error code and numeric
 * status code.
 */
namespace QUATEZO.Framework.Payments.GetNet.API.Model
{
	public abstract class AbstractResponse
	{
		public bool Success { get; set; }
		public string ErrorMessage { get; set; }
		public string ErrorCode { get; set; }
		public int StatusCode { get; set; }
	}
}
