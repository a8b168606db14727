/*
 * Holds one stored payment method of a user as a row. Each property carries an AutoMapField
 * attribute whose FieldName gives its database column, so a property name can differ from its
 * column. The row keeps masked and encrypted card fields, validity flags and QR code fields side
 * by side. Its Id is the PAYMENTINFOID value that RequestItems and Transaction also carry.
 */
using Norvorio.Payment.DataAccess;
using System;

namespace Norvorio.Payment.Repositories.Entities
{
    public class PaymentInfomation
    {
        [AutoMapField(FieldName = "PAYMENTINFOID")]
        public Int64 Id { get; set; }
        [AutoMapField(FieldName = "USERID")]
        public Int64 UserId { get; set; }
        [AutoMapField(FieldName = "MASKEDCARDNUMBER")]
        public string MaskedCreditCard { get; set; }
        [AutoMapField(FieldName = "HOLDERNAME")]
        public string HolderName { get; set; }
        [AutoMapField(FieldName = "CREDITCARDBRAND")]
        public string CreditCardBrand { get; set; }
        [AutoMapField(FieldName = "VALIDTHRU")]
        public DateTime ValidThru { get; set; }
        [AutoMapField(FieldName = "ISVALID")]
        public Boolean IsValid { get; set; }
        /// <summary>
        /// The property is named EvaluationData but is bound to the VALIDATIONHASH column, so
        /// search by column name when tracing it.
        /// </summary>
        [AutoMapField(FieldName = "VALIDATIONHASH")]
        public string EvaluationData { get; set; }
        [AutoMapField(FieldName = "REGDATE")]
        public DateTime RegistrationDate { get; set; }
        [AutoMapField(FieldName = "REQUIREUPDATE")]
        public Boolean RequiresUpdate { get; set; }
        [AutoMapField(FieldName = "CREDITCARDENCRYPTED")]
        public string CreditCardEncrypted { get; set; }
        [AutoMapField(FieldName = "SECURITYCODEENCRYPTED")]
        public string SecurityCodeEncrypted { get; set; }
        [AutoMapField(FieldName = "ENCRYPTKEY")]
        public string EncryptKey { get; set; }
        /// <summary>
        /// A plain int, so a column value above 2,147,483,647 cannot be held here.
        /// </summary>
        [AutoMapField(FieldName = "CYCLENUMBERS")]
        public int CycleNumbers { get; set; }
        [AutoMapField(FieldName = "QRCODE_CONTENT")]
        public string QrCodeContent { get; set; }
        /// <summary>
        /// Reads the same PM_CODE column name that Transaction maps to PaymentModeCode.
        /// </summary>
        [AutoMapField(FieldName = "PM_CODE")]
        public int PMCode { get; set; }
        [AutoMapField(FieldName = "QRCODE_IMG")]
        public string QrCodeImage { get; set; }
    }
}
