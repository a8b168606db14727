/*
 * Checks a birth date, passing only when the person is at least the configured minimum age in
 * whole years as of today's local date. The check is skipped, and the value counts as valid, when
 * the base class decides that the client named in the request header should not evaluate the
 * BIRTH_DATE rule.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Norvorio.Payment.WebServices.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class BirthDateAttribute : ClientRuleValidationAttribute
    {
        private readonly int _minimumValidAge;

        public BirthDateAttribute(int minimumValidAge) : base("BIRTH_DATE")
        {
            _minimumValidAge = minimumValidAge;
        }

        public override bool IsValid(object value)
        {
            if (!ClientShouldEvaluate(HttpContext.Current.Request.Headers["Norvorio-Payment-Client"]))
            {
                return true;
            }

            // A null value or one that is not a DateTime becomes MinValue and fails.
            var dateTimeValue = value as DateTime? ?? DateTime.MinValue;

            if (dateTimeValue == DateTime.MinValue)
            {
                return false;
            }

            return GetUserAge(dateTimeValue) >= _minimumValidAge;

        }

        private int GetUserAge(DateTime bornDate)
        {
            var today = DateTime.Today;
            var age = today.Year - bornDate.Year;

            // For a birthday that falls tomorrow, the year difference is 24, and today moved back
            // 24 years is still before the birth date, so the age drops to 23.
            if (bornDate > today.AddYears(-age))
            {
                age--;
            }

            return age;
        }
    }
}
