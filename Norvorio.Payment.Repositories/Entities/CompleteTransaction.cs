/*
 * Flattens one transaction row into a single object. The row spans the user, order, amount, masked
 * card, payment info, acquirer reply and sale client configuration. Each status-like field has an
 * integer id next to a description column, so one row can be read without lookups.
 */
using System;
using Norvorio.Payment.DataAccess;

namespace Norvorio.Payment.Repositories.Entities
{
    /// <summary>
    /// Uma transação não é um repositório tradicional como um usuário ou um cliente de venda. 
    /// Ela é um relacionamento de diversos repositórios.
    /// Por conta disso foi criada esta classe para transportar as informações relacionadas, 
    /// apesar de estarmos fora do contexto de repositórios para a regra de negócios aqui cabe a suposta transação top-level.
    /// </summary>
    public class CompleteTransaction
    {
        /// <summary>
        /// UserId is the numeric key, and UserExternalId is the separate string key from USERUID.
        /// </summary>
        [AutoMapField(FieldName = "USERID")]
        public Int64 UserId { get; set; }

        [AutoMapField(FieldName = "USERUID")]
        public String UserExternalId { get; set; }

        [AutoMapField(FieldName = "SALETRANSACTIONID")]
        public String SaleTransactionId { get; set; }

        [AutoMapField(FieldName = "FULLNAME")]
        public String FullName { get; set; }

        [AutoMapField(FieldName = "ORDERKEY")]
        public String OrderKey { get; set; }

        [AutoMapField(FieldName = "CLIENTORDERID")]
        public String ClientOrderId { get; set; }

        /// <summary>
        /// The amount is an integer count of cents, so 1999 stands for 19.99. Int32 caps it at
        /// 2,147,483,647 cents.
        /// </summary>
        [AutoMapField(FieldName = "AMMOUNTINCENTS")]
        public Int32 AmmountInCents { get; set; }

        /// <summary>
        /// Only the masked form of the card number is carried here.
        /// </summary>
        [AutoMapField(FieldName = "MASKEDCARDNUMBER")]
        public String MaskedCardNumber { get; set; }

        [AutoMapField(FieldName = "PAYMENTINFOID")]
        public Int64 PaymentInfoId { get; set; }

        [AutoMapField(FieldName = "CREDITCARDBRAND")]
        public String CreditCardBrand { get; set; }

        [AutoMapField(FieldName = "CTFNSU")]
        public String CtfNsu { get; set; }

        [AutoMapField(FieldName = "SUCCESS")]
        public Boolean Success { get; set; }

        /// <summary>
        /// OperationId and OperationDesc are an id and description pair, like the transaction
        /// status, order status, sale client and configuration pairs below.
        /// </summary>
        [AutoMapField(FieldName = "OPERATIONID")]
        public Int32 OperationId { get; set; }

        [AutoMapField(FieldName = "OPERATION_DESC")]
        public String OperationDesc { get; set; }

        [AutoMapField(FieldName = "TRANSACTIONSTATUSID")]
        public Int32 TransactionStatusId { get; set; }

        [AutoMapField(FieldName = "TRANSACTION_STATUS_DESC")]
        public String TransactionStatusDesc { get; set; }

        [AutoMapField(FieldName = "ORDERSTATUSID")]
        public Int32 OrderStatusId { get; set; }

        [AutoMapField(FieldName = "ORDER_STATUS_DESC")]
        public String OrderStatusDesc { get; set; }

        [AutoMapField(FieldName = "SALECLIENTID")]
        public Int32 SaleClientId { get; set; }

        [AutoMapField(FieldName = "SALECLIENTKEY")]
        public String SaleClientKey { get; set; }

        [AutoMapField(FieldName = "SALE_CLIENT_DESC")]
        public String SaleClientDesc { get; set; }

        /// <summary>
        /// The property name differs from its column here: SaleConfigurationId pairs with
        /// CONFIGURATIONID.
        /// </summary>
        [AutoMapField(FieldName = "CONFIGURATIONID")]
        public Int32 SaleConfigurationId { get; set; }

        [AutoMapField(FieldName = "SALE_CONFIG_DESC")]
        public String SaleConfigurationDesc { get; set; }

        /// <summary>
        /// The acquirer's message, name and return code are kept as strings, as the acquirer
        /// returned them.
        /// </summary>
        [AutoMapField(FieldName = "AQUIRERMESSAGE")]
        public String AquirerMessage { get; set; }

        [AutoMapField(FieldName = "AQUIRERNAME")]
        public String AquirerName { get; set; }

        [AutoMapField(FieldName = "AQUIRERRETURNCODE")]
        public String AquirerReturnCode { get; set; }

        /// <summary>
        /// RegistrationDate pairs with the REGDATE column.
        /// </summary>
        [AutoMapField(FieldName = "REGDATE")]
        public DateTime RegistrationDate { get; set; }
    }
}
