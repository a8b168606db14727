/*
 * Gender validation: the value's string form must be m or f, in either case; null, blank or any
 * other text fails.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Norvorio.Payment.WebServices.Attributes
{
    public class GenderAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            var usetGender = Convert.ToString(value);

            if (string.IsNullOrWhiteSpace(usetGender)) return false;

            if (!(new[] { "m", "f" }.Contains(usetGender.ToLower()))) return false;

            return true;
        }

    }
}
