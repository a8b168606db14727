using System;

namespace Norvorio.Payment.Services.Exceptions
{
    /// <summary>
    /// Takes only a message, with no context properties.
    /// </summary>
    public class NoDataFoundException : Exception
    {
        public NoDataFoundException(string message) : base(message)
        {
        }
    }
}
