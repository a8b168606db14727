/*
 * Answers whether a named field validation applies to a given sale client.
 */
namespace Norvorio.Payment.Services.Interfaces
{
    public interface IClientValidationService
    {
        bool ShouldEvaluate(string saleClientKey, string fieldValidationName);
    }
}
