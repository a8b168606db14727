/*
 * Exception carrying a status code, a category and an optional repository Error. Unlike
 * CieloTransactionException, its status code is a plain string, not HttpStatusCode.
 */
using Norvorio.Payment.Repositories.Entities;
using System;

namespace Norvorio.Payment.Services.Exceptions
{
    public class CieloZeroAuthException : Exception
    {
        public string StatusCode { get; }

        public string Category { get; }

        public Error Error { get; }

        public CieloZeroAuthException(string statusCode, string category, string message, Error error = null) : base(message)
        {
            StatusCode = statusCode;
            Category = category;
            Error = error;
        }
    }
}
