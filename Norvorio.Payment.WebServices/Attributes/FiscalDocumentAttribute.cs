/*
 * Validates a fiscal document number: it must be a string of the length set by its DocumentType,
 * contain only ASCII digits, and pass a check-digit test. IsValid runs these steps in order and
 * stops at the first failure, so the digit test only ever sees all-digit strings of the right
 * length. For Person numbers, the last two digits are compared with two mod-11 digits computed
 * from the digits before them.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Norvorio.Payment.WebServices.Attributes.Enums;

namespace Norvorio.Payment.WebServices.Attributes
{
    public class FiscalDocumentAttribute : ValidationAttribute
    {
        private readonly DocumentType _documentType;

        public FiscalDocumentAttribute(DocumentType documentType)
        {
            _documentType = documentType;
        }

        public override bool IsValid(object value)
        {
            if (!(value is string)) return false;

            var documentNumber = value as string;

            if (!IsValidLength(documentNumber)) return false;
            // The check-digit code parses each character with Convert.ToInt32 and would throw on a
            // non-digit, so this filter must come first.
            if (!documentNumber.All(c => c >= '0' && c <= '9')) return false;
            if (!IsValidDigitCalculus(documentNumber)) return false;

            return true;
        }

        private bool IsValidLength(string documentNumber)
        {
            switch (this._documentType)
            {
                case DocumentType.Person:
                    return documentNumber.Length == 11;
                case DocumentType.Enterprise:
                    return documentNumber.Length == 14;
                default:
                    return false;
            }
        }

        public bool IsValidDigitCalculus(string documentNumber)
        {
            switch (this._documentType)
            {
                case DocumentType.Person:
                    return ValidatePersonalDocumentCalculus(documentNumber);
                case DocumentType.Enterprise:
                    return false;
                default:
                    return false;
            }
        }

        private static bool ValidatePersonalDocumentCalculus(string documentNumber)
        {
            var temporaryDocument = documentNumber;
            // The last two characters are read as one number, so a leading zero in them is dropped
            // before the compare.
            var controlDigits = Convert.ToInt32(temporaryDocument.Remove(0, temporaryDocument.Length - 2));

            var firstDigitToValidate = temporaryDocument.Substring(0, temporaryDocument.Length - 2);
            var firstDigitCalculated = CalculatePersonalDocumentDigit(firstDigitToValidate);

            // The second digit is computed over the first ten characters, which include the
            // supplied first check digit, not the computed one.
            var secondDigitToValidate = temporaryDocument.Substring(0, temporaryDocument.Length - 1);
            var secondDigitCalculated = CalculatePersonalDocumentDigit(secondDigitToValidate);


            // The computed pair is also compared as an integer, so "09" equals 9.
            return controlDigits == Convert.ToInt32($"{firstDigitCalculated}{secondDigitCalculated}");
        }

        private static int CalculatePersonalDocumentDigit(string partialDocumentNumberToValidate)
        {
            // Weights run from Length+1 down to 2 across the digits. For 123456789 that gives 210,
            // remainder 1, so digit 0. For 1234567890 it gives 255, remainder 2, so digit 9. So
            // 12345678909 passes.
            var multiplierConstant = (partialDocumentNumberToValidate.Length + 1);
            var calculatedDigitValue = 0;

            for (var i = 0; i < multiplierConstant - 1; i++)
            {
                calculatedDigitValue +=
                    Convert.ToInt32(partialDocumentNumberToValidate[i].ToString()) * (multiplierConstant - i);
            }

            var calculatedRestValue = calculatedDigitValue % 11;

            // Remainders 0 and 1 map to 0; remainders 2 to 10 give 9 down to 1, so the result is
            // always a single digit.
            if (calculatedRestValue < 2)
            {
                return 0;
            }

            return 11 - calculatedRestValue;
        }
    }
}
