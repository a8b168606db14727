/*
 * One error detail, linked to its parent Error by ErrorId, with code, field, severity and
 * registration time.
 */
using System;

namespace Norvorio.Payment.Repositories.Entities
{
    public class ErrorItem
    {
        public Int64    Id { get; set; }
        public Int64    ErrorId { get; set; }
        public String   Description { get; set; }
        public Int32    ErrorCode { get; set; }
        public String   ErrorField { get; set; }
        public String   Severity { get; set; }
        public DateTime RegistrationDate { get; set; }
    }
}
