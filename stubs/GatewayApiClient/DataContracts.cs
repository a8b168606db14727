// Stand-in for the Stone gateway SDK's data contracts (GatewayApiClient.DataContracts): only what
// PaymentService and its adapters read and write.
using System;
using System.Collections.Generic;
using GatewayApiClient.DataContracts.EnumTypes;

namespace GatewayApiClient.DataContracts.EnumTypes
{
    public enum CountryEnum { Brasil, USA, Argentina, Bolivia, Chile, Colombia, Uruguay, Mexico, Paraguay }

    public enum CreditCardBrandEnum { Visa, Master, Hipercard, AmericanExpress, Diners, Elo, Aura, Discover, CasaShow, Havan, HugCard, Andaraki, LeaderCard }

    /// <summary>
    /// This stub has only four transaction statuses, while the SDK enum also has others, such as
    /// partial capture and refund states, so those states never appear here.
    /// </summary>
    public enum CreditCardTransactionStatusEnum { AuthorizedPendingCapture, NotAuthorized, Captured, Voided }

    public enum AntiFraudAnalysisStatusEnum { Approved = 1, Reproved = 2 }
}

namespace GatewayApiClient.DataContracts
{
    public class CreateSaleRequest
    {
        public Order Order { get; set; }
        public Buyer Buyer { get; set; }
        public List<CreditCardTransaction> CreditCardTransactionCollection { get; set; }
        public SaleOptions Options { get; set; }
    }

    public class Order
    {
        public string OrderReference { get; set; }
    }

    public class Buyer
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string DocumentNumber { get; set; }
    }

    public class SaleOptions
    {
        public bool IsAntiFraudEnabled { get; set; }
    }

    public class CreditCardTransaction
    {
        public long AmountInCents { get; set; }
        public int InstallmentCount { get; set; }
        public string TransactionReference { get; set; }
        public CreditCard CreditCard { get; set; }
    }

    /// <summary>Full card data, or only InstantBuyKey for a card the gateway already keeps.</summary>
    public class CreditCard
    {
        public string CreditCardNumber { get; set; }
        public string HolderName { get; set; }
        public string SecurityCode { get; set; }
        public int ExpMonth { get; set; }
        public int ExpYear { get; set; }
        public CreditCardBrandEnum CreditCardBrand { get; set; }
        public Guid? InstantBuyKey { get; set; }
        public BillingAddress BillingAddress { get; set; }
    }

    public class BillingAddress
    {
        public string Street { get; set; }
        public string Number { get; set; }
        public string Complement { get; set; }
        public string District { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public CountryEnum Country { get; set; }
    }

    public class ErrorReport
    {
        public string Category { get; set; }
        public List<ErrorItem> ErrorItemCollection { get; set; }
    }

    public class ErrorItem
    {
        public int ErrorCode { get; set; }
        public string ErrorField { get; set; }
        public string Description { get; set; }
        public string SeverityCode { get; set; }
    }

    public class OrderResult
    {
        public Guid OrderKey { get; set; }
        public string OrderReference { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class CreditCardTransactionResult
    {
        public Guid TransactionKey { get; set; }
        public string TransactionReference { get; set; }
        public string TransactionIdentifier { get; set; }
        public string UniqueSequentialNumber { get; set; }
        public string AcquirerName { get; set; }
        public string AcquirerMessage { get; set; }
        public string AcquirerReturnCode { get; set; }
        public string AuthorizationCode { get; set; }
        public long AmountInCents { get; set; }
        public long AuthorizedAmountInCents { get; set; }
        public long CapturedAmountInCents { get; set; }
        public long VoidedAmountInCents { get; set; }
        public CreditCardTransactionStatusEnum CreditCardTransactionStatus { get; set; }
        /// <summary>Whether the operation (authorization, capture or void) succeeded.</summary>
        public bool Success { get; set; }
        public CreditCardData CreditCard { get; set; }
        public AntiFraudAnalysisResult AntiFraudAnalysisResult { get; set; }
    }

    public class CreditCardData
    {
        public string MaskedCreditCardNumber { get; set; }
        public CreditCardBrandEnum CreditCardBrand { get; set; }
        public Guid? InstantBuyKey { get; set; }
    }

    public class AntiFraudAnalysisResult
    {
        public AntiFraudAnalysisStatusEnum AntiFraudAnalysisStatus { get; set; }
        public string ReturnCode { get; set; }
        public string ReturnMessage { get; set; }
        public decimal Score { get; set; }
    }

    public class CreateSaleResponse
    {
        public ErrorReport ErrorReport { get; set; }
        public OrderResult OrderResult { get; set; }
        public List<CreditCardTransactionResult> CreditCardTransactionResultCollection { get; set; }
    }

    public class ManageSaleResponse
    {
        public ErrorReport ErrorReport { get; set; }
        public List<CreditCardTransactionResult> CreditCardTransactionResultCollection { get; set; }
    }

    public class QueryOrderResponse
    {
        public ErrorReport ErrorReport { get; set; }
        public Guid OrderKey { get; set; }
        public List<CreditCardTransactionResult> CreditCardTransactionResultCollection { get; set; }
    }
}
