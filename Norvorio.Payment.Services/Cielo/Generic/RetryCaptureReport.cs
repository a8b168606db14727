/*
 * Counts of captured and pending transactions, plus a list of ids; PaymentInfoIds is a public
 * field and starts null.
 */
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.Cielo.Generic
{
    public class RetryCaptureReport
    {
        public Int32 CapturedTransactions { get; set; }
        public Int32 PendingTransactions { get; set; }
        public List<long> PaymentInfoIds;
    }
}
