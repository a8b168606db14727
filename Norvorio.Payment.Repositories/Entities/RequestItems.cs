/*
 * Maps one row keyed by REQUESTID that ties a request to a stored payment method, a user and an
 * amount; IPaymentRepository.GetPaymentErrorData returns it.
 */
using Norvorio.Payment.DataAccess;
using System;

namespace Norvorio.Payment.Repositories.Entities
{
    public class RequestItems
    {
        [AutoMapField(FieldName = "REQUESTID")]
        public string RequestId { get; set; }
        [AutoMapField(FieldName = "PAYMENTINFOID")]
        public Int64 PaymentInfoId { get; set; }
        [AutoMapField(FieldName = "USERID")]
        public Int64 UserId { get; set; }
        [AutoMapField(FieldName = "AMOUNT")]
        public Int64 Amount { get; set; }        
    }
}
