/*
 * Security code validation: a non-null string of length 3 or 4 passes; only the length is tested,
 * not the characters.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Norvorio.Payment.WebServices.Attributes
{
    public class CreditCardSecurityCodeAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            var securityCode = value as string;

            return securityCode != null && new[] { 3, 4 }.Contains(securityCode.Length);
        }
    }
}
