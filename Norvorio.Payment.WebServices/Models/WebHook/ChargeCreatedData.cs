/*
 * Plain data classes mirroring a JSON payload about a charge, with ChargeCreatedData as the root
 * holding the order, the customer with an address, and the last transaction with its card and
 * billing address. Property names keep the payload's snake_case spelling, so binding by name needs
 * no mapping attributes. The classes hold only properties and no logic.
 */
using System;

namespace Norvorio.Payment.WebServices.Models.WebHook
{
    public class Order
    {
        public string id { get; set; }
        public string code { get; set; }
        /// <summary>
        /// Whole-number amount taken as given; this class applies no currency or unit conversion.
        /// </summary>
        public int amount { get; set; }
        public bool closed { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        /// <summary>
        /// Non-nullable, so when the key is absent the property keeps DateTime.MinValue rather than
        /// signalling that the order is still open.
        /// </summary>
        public DateTime closed_at { get; set; }
        public string currency { get; set; }
        public string status { get; set; }
        public string customer_id { get; set; }
    }

    /// <summary>
    /// Shares its name with the repository Address entity; both namespaces in one file need a
    /// qualified name to tell them apart.
    /// </summary>
    public class Address
    {
        public string id { get; set; }
        public string line_1 { get; set; }
        public string line_2 { get; set; }
        public string zip_code { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string status { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
    }
    /// <summary>
    /// Has no members, so any fields under the phones key are discarded when binding by name.
    /// </summary>
    public class Phones { }

    public class Customer
    {
        public string id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string document { get; set; }
        public string type { get; set; }
        public string gender { get; set; }
        public bool delinquent { get; set; }
        public Address address { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        public Phones phones { get; set; }
    }

    public class BillingAddress
    {
        public string zip_code { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string line_1 { get; set; }
        public string line_2 { get; set; }
    }
    /// <summary>
    /// Holds only masked card data: the first six and last four digits, never a full number.
    /// </summary>
    public class Card
    {
        public string id { get; set; }
        /// <summary>
        /// Kept as strings so leading zeros in the digits survive.
        /// </summary>
        public string first_six_digits { get; set; }
        public string last_four_digits { get; set; }
        public string brand { get; set; }
        public string holder_name { get; set; }
        public int exp_month { get; set; }
        public int exp_year { get; set; }
        public string status { get; set; }
        public string type { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        public BillingAddress billing_address { get; set; }
    }
    /// <summary>
    /// GatewayResponse and AntifraudResponse have no members, so their contents are discarded when
    /// bound.
    /// </summary>
    public class GatewayResponse { }
    public class AntifraudResponse { }
    public class LastTransaction
    {
        public string id { get; set; }
        public string transaction_type { get; set; }
        public string status { get; set; }
        public bool success { get; set; }
        public int installments { get; set; }
        public string operation_type { get; set; }
        public Card card { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        public GatewayResponse gateway_response { get; set; }
        public AntifraudResponse antifraud_response { get; set; }
    }

    /// <summary>
    /// Root of the payload; the nested order, customer and last_transaction objects stay null when
    /// their keys are absent.
    /// </summary>
    public class ChargeCreatedData
    {
        public string id { get; set; }
        public string code { get; set; }
        public int amount { get; set; }
        public string status { get; set; }
        public string currency { get; set; }
        public string payment_method { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        public Order order { get; set; }
        public Customer customer { get; set; }
        public LastTransaction last_transaction { get; set; }
    }



}
