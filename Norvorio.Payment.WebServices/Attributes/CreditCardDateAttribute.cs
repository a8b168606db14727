/*
 * Card expiry validation: the value must be a DateTime whose date is today or later by the
 * server's local clock, and anything else fails.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvorio.Payment.WebServices.Attributes
{
    public class CreditCardDateAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            if (!(value is System.DateTime))
            {
                return false;
            }

            var currentDate = System.DateTime.Now;
            var fieldDate = (System.DateTime)value;

            return (fieldDate.Date >= currentDate.Date &&
                    fieldDate.Year >= currentDate.Year);
        }
    }
}
