/*
 * Integer codes for the payment mode: 1 for credit, 2 for debit.
 */
using System;

namespace Norvorio.Payment.Services
{
    public class PaymentMode
    {
        public const Int32 Credit = 1;
        public const Int32 Debit = 2;
    }
}
