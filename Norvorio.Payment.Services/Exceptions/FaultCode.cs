/*
 * Two exception types of identical shape, one per gateway name, each carrying an HttpStatusCode, a
 * category string and an optional repository Error beside the message. Separate types let a catch
 * block choose one gateway's failures by type alone. Error defaults to null.
 */
using Norvorio.Payment.Repositories.Entities;
using System;
using System.Net;

namespace Norvorio.Payment.Services.Exceptions
{
    public class CieloTransactionException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public string Category { get; }

        public Error Error { get; }

        public CieloTransactionException(HttpStatusCode statusCode, string category, string message, Error error = null) : base(message)
        {
            StatusCode = statusCode;
            Category = category;
            Error = error;
        }
    }

    public class StoneTransactionException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public string Category { get; }

        public Error Error { get; }

        public StoneTransactionException(HttpStatusCode statusCode, string category, string message, Error error = null) : base(message)
        {
            StatusCode = statusCode;
            Category = category;
            Error = error;
        }
    }
}
