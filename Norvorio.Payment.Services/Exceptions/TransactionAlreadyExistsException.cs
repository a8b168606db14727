/*
 * Exception carrying the client order id and sale client key of a transaction that already exists,
 * so a handler can report which order collided.
 */
using System;

namespace Norvorio.Payment.Services.Exceptions
{
    public class TransactionAlreadyExistsException : Exception
    {
        public string SaleClientKey { get; }

        public string ClientOrderId { get; }

        /// <summary>
        /// Takes the order id before the sale client key, the reverse of the property order, so
        /// positional arguments must follow this order.
        /// </summary>
        public TransactionAlreadyExistsException(string clientOrderId, string saleClientKey, string message) 
            : base(message)
        {
            ClientOrderId = clientOrderId;
            SaleClientKey = saleClientKey;
        }
    }
}
