/*
 * Carries a header and body that RestLogs joins into one log message.
 */
using System;

namespace Norvorio.Payment.Logs.Entities
{
    public class ObjectModel
    {
        public String Header { get; set; }
        public String Body { get; set; }
    }

}
