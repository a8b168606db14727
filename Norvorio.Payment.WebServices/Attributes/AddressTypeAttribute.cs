/*
 * Validates an address type: only the single letters c or r pass, in either case, and null or any
 * other text fails.
 */
using System.ComponentModel.DataAnnotations;


namespace Norvorio.Payment.WebServices.Attributes
{
    public class AddressTypeAttribute: ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            // A non-string value is judged by its ToString text.
            var userAddressType = value?.ToString();

            if (userAddressType == null)
            {
                return false;
            }

            if (!userAddressType.ToLower().Equals("c") && !userAddressType.ToLower().Equals("r"))
            {
                return false;
            }

            return true;

        }
    }
}
