/*
 * Phone validation: eight digits, optionally preceded by a 9, so 912345678 passes and 812345678
 * fails; null becomes empty text and fails.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace Norvorio.Payment.WebServices.Attributes
{
    public class PhoneNumberAttribute : ValidationAttribute
    {
        public override bool IsValid(object value)
        {
            var phoneNumber = Convert.ToString(value);
            var regex = new Regex("^([9]{1})?([0-9]{4})([0-9]{4})$");

            return regex.IsMatch(phoneNumber);
        }
    }
}
