// Part of the Stone and MundiPagg SDK stand-ins (linked into both): the card rules their answers follow.
using System;
using System.Linq;

static class CardRules
{
    /// <summary>"14" when the number fails the Luhn check, "54" when the card has expired, "13" when the amount is not above 0, else "00".</summary>
    internal static string ReturnCode(string number, int month, int year, long amount)
    {
        return !Luhn(number) ? "14" : Expired(month, year) ? "54" : amount <= 0 ? "13" : "00";
    }

    private static bool Luhn(string number)
    {
        if (string.IsNullOrEmpty(number) || number.Length < 12 || !number.All(char.IsDigit))
            return false;
        int sum = 0;
        for (int i = 0; i < number.Length; i++)
        {
            int digit = number[number.Length - 1 - i] - '0';
            sum += i % 2 == 0 ? digit : digit > 4 ? 2 * digit - 9 : 2 * digit;
        }
        return sum % 10 == 0;
    }

    private static bool Expired(int month, int year)
    {
        year += year < 100 ? 2000 : 0;
        return month < 1 || month > 12 || year < 1 || year > 9998 || new DateTime(year, month, 1).AddMonths(1) <= DateTime.Today;
    }
}
