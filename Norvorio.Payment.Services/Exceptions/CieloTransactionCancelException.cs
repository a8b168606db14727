/*
 * Exception carrying a category string and an optional repository Error beside the message; Error
 * is null when the caller omits it.
 */
using Norvorio.Payment.Repositories.Entities;
using System;

namespace Norvorio.Payment.Services.Exceptions
{
    public class CieloTransactionCancelException : Exception
    {
        public string Category { get; }
        public Error Error { get; }

        public CieloTransactionCancelException(string category, string message, Error error = null) : base(message)
        {
            Category = category;
            Error = error;
        }
    }
}
