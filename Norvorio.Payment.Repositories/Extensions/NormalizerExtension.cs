/*
 * Removes accents from a string by splitting characters apart and dropping the combining marks.
 */
using System;
using System.Globalization;
using System.Text;

namespace Norvorio.Payment.Repositories.Extensions
{

    internal static class NormalizerExtension
    {

        #region Métodos 

        /// <summary>
        /// Remove os diacríticos de uma string!
        /// </summary>
        /// <param name="text">O texto que será removido o diacríticos</param>
        internal static string RemoveDiacritics(this String text)
        {
            // FormD splits a character like "ã" into "a" plus a combining tilde. A null text
            // throws here.
            string normalizedString = text.Normalize(NormalizationForm.FormD);
            StringBuilder stringBuilder = new StringBuilder();

            foreach (char c in normalizedString)
            {
                // Only non-spacing marks are dropped, so "São Paulo" becomes "Sao Paulo".
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }

            // Normalizing back to FormC recomposes the remaining sequences.
            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        #endregion
    }
}
