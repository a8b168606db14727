/*
 * Document kinds. FiscalDocumentAttribute requires 11 characters for Person and 14 for Enterprise.
 */
namespace Norvorio.Payment.WebServices.Attributes.Enums
{
    public enum DocumentType
    {
        Person,
        Enterprise
    }
}
