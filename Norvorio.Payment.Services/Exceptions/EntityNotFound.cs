/*
 * Two not-found exceptions: UserNotFoundException requires a message, while
 * SaleConfigurationNotFound takes none.
 */
using System;

namespace Norvorio.Payment.Services.Exceptions
{
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message) : base(message) { }
    }
    public class SaleConfigurationNotFound: Exception
    {
       public SaleConfigurationNotFound() { }
    }
}
