/*
 * Maps one payment transaction row, with a user, an optional stored payment method, the sale
 * client, the acquirer reply, amounts in cents, status ids, QR code fields and a lock flag.
 * Columns that may be empty in the table map to nullable properties; the others take value types
 * and need a value. IPaymentRepository both reads and writes this type.
 */
using System;
using Norvorio.Payment.DataAccess;

namespace Norvorio.Payment.Repositories.Entities
{
    public class Transaction
    {
        [AutoMapField(FieldName = "TRANSACTIONID")]
        public long Id { get; set; }

        [AutoMapField(FieldName = "USERID")]
        public long UserId { get; set; }

        /// <summary>
        /// Nullable, so a transaction can exist with no stored payment method; PaymentInfomation.Id
        /// holds the same PAYMENTINFOID value.
        /// </summary>
        [AutoMapField(FieldName = "PAYMENTINFOID")]
        public long? PaymentInfoId { get; set; }

        [AutoMapField(FieldName = "SALECLIENTID")]
        public long SaleClientId { get; set; }

        [AutoMapField(FieldName = "CLIENTORDERID")]
        public string ClientOrderId { get; set; }

        [AutoMapField(FieldName = "SALETRANSACTIONID")]
        public string SaleTransactionId { get; set; }

        [AutoMapField(FieldName = "REQUESTKEY")]
        public string RequestKey { get; set; }

        [AutoMapField(FieldName = "MERCHANTKEY")]
        public string MerchantKey { get; set; }

        [AutoMapField(FieldName = "ORDERKEY")]
        public string OrderKey { get; set; }

        [AutoMapField(FieldName = "TRANSACTIONKEY")]
        public string TransactionKey { get; set; }

        [AutoMapField(FieldName = "AQUIRERMESSAGE")]
        public string AquirerMessage { get; set; }

        [AutoMapField(FieldName = "AQUIRERNAME")]
        public string AquirerName { get; set; }

        [AutoMapField(FieldName = "AQUIRERRETURNCODE")]
        public string AquirerReturnCode { get; set; }

        [AutoMapField(FieldName = "AFFILIATIONCODE")]
        public string AffiliationCode { get; set; }

        /// <summary>
        /// An int in cents, so the largest amount it can hold is 2,147,483,647 cents, that is
        /// 21,474,836.47 in currency units. The column keeps the spelling AMMOUNT.
        /// </summary>
        [AutoMapField(FieldName = "AMMOUNTINCENTS")]
        public int AmmountInCents { get; set; }

        [AutoMapField(FieldName = "AUTHORIZATIONCODE")]
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// Null when no authorized amount is stored, which keeps it apart from an authorized amount
        /// of 0.
        /// </summary>
        [AutoMapField(FieldName = "AUTHAMMOUNTINCENTS")]
        public int? AuthorizedAmmountInCents { get; set; }

        /// <summary>
        /// The column name is shortened to CAPTRDAMMOUNTINCENTS; null means nothing captured is
        /// recorded.
        /// </summary>
        [AutoMapField(FieldName = "CAPTRDAMMOUNTINCENTS")]
        public int? CapturedAmmountInCents { get; set; }

        /// <summary>
        /// Nullable, in step with CapturedAmmountInCents.
        /// </summary>
        [AutoMapField(FieldName = "CAPTUREDDATE")]
        public DateTime? CapturedDate { get; set; }

        [AutoMapField(FieldName = "CREDITCARDBRAND")]
        public string CreditCardBrand { get; set; }

        [AutoMapField(FieldName = "ISEXPIRED")]
        public bool IsExpired { get; set; }

        [AutoMapField(FieldName = "MASKEDCREDITCARD")]
        public string MaskedCreditCardNumber { get; set; }

        /// <summary>
        /// OperationId, TransactionStatusId and OrderStatusId are numeric ids;
        /// ISideInformationRepository returns the int to name dictionaries for these three kinds.
        /// </summary>
        [AutoMapField(FieldName = "OPERATIONID")]
        public int OperationId { get; set; }

        [AutoMapField(FieldName = "TRANSACTIONSTATUSID")]
        public int TransactionStatusId { get; set; }

        [AutoMapField(FieldName = "PAYMENTMETHODNAME")]
        public string PaymentMethodName { get; set; }

        [AutoMapField(FieldName = "SUCCESS")]
        public bool Success { get; set; }

        /// <summary>
        /// The column name is cut to TRANSACTIONIDENTIF.
        /// </summary>
        [AutoMapField(FieldName = "TRANSACTIONIDENTIF")]
        public string TransactionIdentifier { get; set; }

        /// <summary>
        /// AQUIRERTRANSKEY maps to TransactionAquirerKey, with the words in another order than the
        /// column.
        /// </summary>
        [AutoMapField(FieldName = "AQUIRERTRANSKEY")]
        public string TransactionAquirerKey { get; set; }

        [AutoMapField(FieldName = "TRANSACTIONREFERENCE")]
        public string TransactionReference { get; set; }

        [AutoMapField(FieldName = "CTFNSU")]
        public string CtfNsu { get; set; }

        /// <summary>
        /// Null when no refund is recorded.
        /// </summary>
        [AutoMapField(FieldName = "REFUNDEDCENTS")]
        public int? RefundedCents { get; set; }

        [AutoMapField(FieldName = "STATUS")]
        public char Status { get; set; }

        [AutoMapField(FieldName = "REGDATE")]
        public DateTime RegistrationDate { get; set; }

        [AutoMapField(FieldName = "ORDERSTATUSID")]
        public int OrderStatusId { get; set; }

        [AutoMapField(FieldName = "CARDIDINSTANTBUY")]
        public string CardIdInstantBuy { get; set; }
        /// <summary>
        /// Same PM_CODE column name as PaymentInfomation.PMCode, typed Int32 here.
        /// </summary>
        [AutoMapField(FieldName = "PM_CODE")]
        public Int32 PaymentModeCode { get; set; }
        /// <summary>
        /// Maps QRCODE, while PaymentInfomation reads QRCODE_CONTENT for its QR text.
        /// </summary>
        [AutoMapField(FieldName = "QRCODE")]
        public string QrCode { get; set; }
        [AutoMapField(FieldName = "QRCODE_IMG")]
        public string QrCodeImage { get; set; }
        [AutoMapField(FieldName = "INIT_POINT")]
        public string InitPoint { get; set; }
        /// <summary>
        /// The only property here that starts with a lower-case letter; callers must use
        /// authorizationId as spelled.
        /// </summary>
        [AutoMapField(FieldName = "AUTH_ID")]
        public string authorizationId { get; set; }

        [AutoMapField(FieldName = "ISLOCKED")]
        public bool IsLocked { get; set; }
    }
}
