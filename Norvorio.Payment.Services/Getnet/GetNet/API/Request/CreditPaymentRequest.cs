/*
 * Describes the JSON tree of a credit card payment: CreditPaymentRequest holds seller, amount and
 * currency plus an Order, a Customer with its BillingAddress, and a CreditRequest with its
 * CreditCard. Each property is renamed by JsonProperty to the snake_case key Newtonsoft writes, so
 * the C# names can change freely but the attribute strings cannot. The types only carry data;
 * nothing here checks or fills a value.
 */
using Newtonsoft.Json;

namespace Norvorio.Payment.Services.Getnet.GetNet.API.Request
{
    /// <summary>
    /// Body of a credit card payment; Amount is in cents.
    /// </summary>
    public class CreditPaymentRequest
    {
        [JsonProperty("seller_id")]
        public string SellerId { get; set; }

        /// <summary>
        /// Whole cents in an int, so 10.50 is sent as 1050 and the largest amount that fits is
        /// 2147483647 cents.
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("order")]
        public Order Order { get; set; }

        [JsonProperty("customer")]
        public Customer Customer { get; set; }

        [JsonProperty("credit")]
        public CreditRequest Credit { get; set; }
    }

    public class Order
    {
        [JsonProperty("order_id")]
        public string OrderId { get; set; }

        [JsonProperty("sales_tax")]
        public int SalesTax { get; set; }

        [JsonProperty("product_type")]
        public string ProductType { get; set; }
    }

    public class Customer
    {
        [JsonProperty("customer_id")]
        public string CustomerId { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }

        /// <summary>
        /// Name is serialised alongside FirstName and LastName; none of the three is derived from
        /// the others here.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("document_type")]
        public string DocumentType { get; set; }

        [JsonProperty("document_number")]
        public string DocumentNumber { get; set; }

        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }

        [JsonProperty("billing_address")]
        public BillingAddress BillingAddress { get; set; }
    }

    public class BillingAddress
    {
        [JsonProperty("street")]
        public string Street { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("complement")]
        public string Complement { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("postal_code")]
        public string PostalCode { get; set; }
    }

    public class CreditRequest
    {
        /// <summary>
        /// Unset bools keep their default false and are written as false, not left out of the JSON.
        /// </summary>
        [JsonProperty("delayed")]
        public bool Delayed { get; set; }

        [JsonProperty("authenticated")]
        public bool Authenticated { get; set; }

        [JsonProperty("pre_authorization")]
        public bool PreAuthorization { get; set; }

        [JsonProperty("save_card_data")]
        public bool SaveCardData { get; set; }

        [JsonProperty("transaction_type")]
        public string TransactionType { get; set; }

        /// <summary>
        /// Written as 0 when never set.
        /// </summary>
        [JsonProperty("number_installments")]
        public int NumberInstallments { get; set; }

        [JsonProperty("soft_descriptor")]
        public string SoftDescriptor { get; set; }

        /// <summary>
        /// The C# name differs from the JSON key: this property is written as card.
        /// </summary>
        [JsonProperty("card")]
        public CreditCard CreditCard { get; set; }
    }

    public class CreditCard
    {
        /// <summary>
        /// Uses the same number_token key that CardTokenResponse reads; this type has no field for
        /// the card number itself.
        /// </summary>
        [JsonProperty("number_token")]
        public string NumberToken { get; set; }

        [JsonProperty("cardholder_name")]
        public string CardholderName { get; set; }

        [JsonProperty("security_code")]
        public string SecurityCode { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        /// <summary>
        /// Month and year are strings, so any padding, such as 03 rather than 3, is whatever the
        /// caller puts in.
        /// </summary>
        [JsonProperty("expiration_month")]
        public string ExpirationMonth { get; set; }

        [JsonProperty("expiration_year")]
        public string ExpirationYear { get; set; }
    }
}
