/*
 * Converts the one-character address type of web models to the AddressType enum, ignoring case:
 * 'r' or 'R' gives Residential, 'c' or 'C' Commercial, and any other character throws
 * ArgumentOutOfRangeException.
 */
using System;
using Norvorio.Payment.Repositories.Entities.Enums;
using Norvorio.Payment.WebServices.Properties;

namespace Norvorio.Payment.WebServices.Extensions
{
    public static class ModelsExtension
    {
        public static AddressType GetAddressType(this Char addressTypeAsChar)
        {
            switch (addressTypeAsChar.ToString().ToUpper())
            {
                case "R":
                    return AddressType.Residential;
                case "C":
                    return AddressType.Commercial;
                default:
                    throw new ArgumentOutOfRangeException(nameof(addressTypeAsChar), addressTypeAsChar, Messages.InvalidAddressTypeFromModel);
            }
        }
    }
}
