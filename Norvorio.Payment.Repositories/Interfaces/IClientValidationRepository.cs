/*
 * Tells whether a sale client should check a named field.
 */
namespace Norvorio.Payment.Repositories.Interfaces
{
	public interface IClientValidationRepository
	{
		bool ShouldValidate(string saleClientKey, string fieldValidationName);
	}
}
