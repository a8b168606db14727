/*
 * Exception carrying an error code; Message is overridden and set by the constructor, since the
 * base receives none.
 */
using System;

namespace Norvorio.Payment.DataAccess
{
    public class DataAccessException : Exception
    {
        public int ErrorCode { get; }
        public override string Message { get; }

        public DataAccessException(int errorCode, string message)
        {
            Message = message;
            ErrorCode = errorCode;
        }
    }
}
