/*
 * Internal helpers that map free-text country and card brand names onto the gateway client's
 * CountryEnum and CreditCardBrandEnum, mask a card number, unwrap layered AES-encrypted Base64
 * text, and parse hex into bytes. Both mappers lower-case their input first. They differ on
 * unknown values: the country mapper falls back to Brasil, while the brand mapper throws.
 */
using GatewayApiClient.DataContracts.EnumTypes;
using System;
using System.Linq;

namespace Norvorio.Payment.Services.Extensions
{
    internal static class StringExtension
    {
        internal static CountryEnum GetCountryFromStoneEnum(this string countryAsString)
        {
            // Lower-casing makes the match case-insensitive, so "USA" and "Usa" both hit "usa"; a
            // null input throws NullReferenceException here.
            switch (countryAsString.ToLower())
            {
                case "usa":
                    {
                        return CountryEnum.USA;
                    }

                case "argentina":
                    {
                        return CountryEnum.Argentina;
                    }

                case "bolivia":
                    {
                        return CountryEnum.Bolivia;
                    }

                case "chile":
                    {
                        return CountryEnum.Chile;
                    }

                case "colombia":
                    {
                        return CountryEnum.Colombia;
                    }

                case "uruguai":
                    {
                        return CountryEnum.Uruguay;
                    }

                case "mexico":
                    {
                        return CountryEnum.Mexico;
                    }

                case "paraguai":
                    {
                        return CountryEnum.Paraguay;
                    }

                // Every unmatched value, including an empty string, maps to Brasil, so a
                // misspelling such as "chili" returns Brasil instead of failing.
                default:
                    {
                        return CountryEnum.Brasil;
                    }
            }
        }

        internal static CreditCardBrandEnum GetCardBrandFromStoneEnum(this string cardBrandAsString)
        {
            switch (cardBrandAsString.ToLower())
            {
                // Alias labels share one body, so "Master" and "MasterCard" both return Master
                // after lower-casing.
                case "master":
                case "mastercard":
                    {
                        return CreditCardBrandEnum.Master;
                    }

                case "visa":
                    {
                        return CreditCardBrandEnum.Visa;
                    }

                case "hiper":
                case "hipercard":
                    {
                        return CreditCardBrandEnum.Hipercard;
                    }

                case "american":
                case "amex":
                case "american express":
                    {
                        return CreditCardBrandEnum.AmericanExpress;
                    }

                case "diners":
                    {
                        return CreditCardBrandEnum.Diners;
                    }

                case "elo":
                    {
                        return CreditCardBrandEnum.Elo;
                    }

                case "aura":
                    {
                        return CreditCardBrandEnum.Aura;
                    }

                case "discover":
                    {
                        return CreditCardBrandEnum.Discover;
                    }

                case "casashow":
                    {
                        return CreditCardBrandEnum.CasaShow;
                    }

                case "havan":
                    {
                        return CreditCardBrandEnum.Havan;
                    }

                case "hugcard":
                    {
                        return CreditCardBrandEnum.HugCard;
                    }

                case "andaraki":
                    {
                        return CreditCardBrandEnum.Andaraki;
                    }

                case "leadercard":
                    {
                        return CreditCardBrandEnum.LeaderCard;
                    }

                // Unlike the country mapper there is no fallback: an unknown brand throws, and the
                // exception carries the caller's original, un-lowered value.
                default:
                    {
                        throw new ArgumentOutOfRangeException(paramName: nameof(cardBrandAsString), actualValue: cardBrandAsString, message: "Cartão de crédito não mapeado");
                    }
            }
        }

        /// <summary>
        /// Keeps every digit except zero-based positions 7 to 10, which become asterisks;
        /// 4111111111111111 gives 4111111****11111. Numbers of seven digits or fewer come back
        /// unchanged, and a 9-digit number masks only positions 7 and 8.
        /// </summary>
        internal static string MaskCreditCardNumber(this long creditCardNumber)
        {
            string numberStr = creditCardNumber.ToString();
            string maskedNumber = string.Empty;

            for (int i = 0; i < numberStr.Length; i++)
            {
                maskedNumber += i > 6 && i <= 10 ? "*" : numberStr[i].ToString();
            }

            return maskedNumber;
        }

        /// <summary>
        /// Reverses cycleNumbers rounds (at least one) of AES-CBC over Base64 text, each round's
        /// cipher bytes starting with its 16-byte IV.
        /// </summary>
        internal static string DecryptInformation(this string encrypted, byte[] key, int cycleNumbers)
        {
            // Math.Max forces one round even when cycleNumbers is zero or negative. Each round's
            // UTF-8 output becomes the next round's Base64 input, so every inner layer must itself
            // be Base64 text.
            for (int cycle = 0; cycle < Math.Max(1, cycleNumbers); cycle++)
            {
                // Text that is not valid Base64 throws FormatException here.
                byte[] cipher = Convert.FromBase64String(encrypted);
                // The key must be 16, 24 or 32 bytes or CreateDecryptor throws; Aes.Create
                // defaults to PKCS7 padding, so a wrong key usually shows up as a
                // CryptographicException from TransformFinalBlock.
                using (var aes = System.Security.Cryptography.Aes.Create())
                using (var decryptor = aes.CreateDecryptor(key, cipher.Take(16).ToArray()))
                    encrypted = System.Text.Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 16, cipher.Length - 16));
            }
            return encrypted;
        }

        /// <summary>
        /// Parses each two-character pair as base 16, case-insensitively, so "0aFF" gives {0x0A,
        /// 0xFF}. With an odd length the last character is dropped, because the count is hex.Length
        /// / 2. A non-hex pair throws FormatException.
        /// </summary>
        internal static byte[] HexToByte(this string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
