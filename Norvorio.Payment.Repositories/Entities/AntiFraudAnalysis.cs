/*
 * Records one anti-fraud check tied to a transaction. It keeps the status id with its description,
 * the service that ran the check, what that service returned, a decimal score and a registration
 * date.
 */
using System;
using Norvorio.Payment.DataAccess;

namespace Norvorio.Payment.Repositories.Entities
{
    public class AntiFraudAnalysis
    {
        [AutoMapField(FieldName = "FRAUDANALYSISID")]
        public Int64 Id { get; set; }

        /// <summary>
        /// StatusId and StatusDescription come as a pair, so the text can be shown without a
        /// separate lookup.
        /// </summary>
        [AutoMapField(FieldName = "FRAUDSTATUSID")]
        public Int32 StatusId { get; set; }

        [AutoMapField(FieldName = "FRAUDSTATUSDESC")]
        public String StatusDescription { get; set; }

        /// <summary>
        /// This field links the analysis to its transaction by numeric id.
        /// </summary>
        [AutoMapField(FieldName = "TRANSACTIONID")]
        public Int64 TransactionId { get; set; }

        [AutoMapField(FieldName = "SERVICECODE")]
        public String ServiceCode { get; set; }

        [AutoMapField(FieldName = "SERVICENAME")]
        public String ServiceName { get; set; }

        [AutoMapField(FieldName = "RETURNCODE")]
        public String ReturnCode { get; set; }

        [AutoMapField(FieldName = "RETURNMESSAGE")]
        public String ReturnMessage { get; set; }

        [AutoMapField(FieldName = "REGDATE")]
        public DateTime RegistrationDate { get; set; }

        [AutoMapField(FieldName = "SCORE")]
        public Decimal Score { get; set; }

    }
}
