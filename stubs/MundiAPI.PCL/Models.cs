// Stand-in for the MundiPagg SDK's models (MundiAPI.PCL.Models): only what MundiPaggService and its
// adapters read and write.
using System.Collections.Generic;

namespace MundiAPI.PCL.Models
{
    public class CreateOrderRequest
    {
        public string Code { get; set; }
        public CreateCustomerRequest Customer { get; set; }
        public List<CreatePaymentRequest> Payments { get; set; }
        public bool AntifraudEnabled { get; set; }
    }

    public class CreateCustomerRequest
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Document { get; set; }
        public CreateAddressRequest Address { get; set; }
    }

    public class CreateAddressRequest
    {
        public string Street { get; set; }
        public string Number { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }

    /// <summary>PaymentMethod "credit_card" (with CreditCard) or "safetypay".</summary>
    public class CreatePaymentRequest
    {
        public string PaymentMethod { get; set; }
        public int Amount { get; set; }
        public CreateCreditCardPaymentRequest CreditCard { get; set; }
    }

    /// <summary>Either Card (full card data) or CardId (a card kept by the gateway).</summary>
    public class CreateCreditCardPaymentRequest
    {
        public int Installments { get; set; }
        public string CardId { get; set; }
        public CreateCardRequest Card { get; set; }
    }

    public class CreateCardRequest
    {
        public string Number { get; set; }
        public string HolderName { get; set; }
        public int ExpMonth { get; set; }
        public int ExpYear { get; set; }
        public string Cvv { get; set; }
        public string Brand { get; set; }
    }

    public class GetOrderResponse
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public List<GetChargeResponse> Charges { get; set; }
    }

    /// <summary>Status "paid", "failed", "canceled" or "pending".</summary>
    public class GetChargeResponse
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public int Amount { get; set; }
        public string PaymentMethod { get; set; }
        public GetTransactionResponse LastTransaction { get; set; }
    }

    public class GetCreditCardTransactionResponse
    {
        public GetTransactionResponse LastTransaction { get; set; }
    }

    public class GetTransactionResponse
    {
        public string Id { get; set; }
        public bool Success { get; set; }
        public string Status { get; set; }
        public int Amount { get; set; }
        public string AcquirerName { get; set; }
        public string AcquirerMessage { get; set; }
        public string AcquirerReturnCode { get; set; }
        public string AcquirerAuthCode { get; set; }
        public string AcquirerNsu { get; set; }
        /// <summary>Where the buyer pays a Safetypay charge.</summary>
        public string Url { get; set; }
        public GetCardResponse Card { get; set; }
    }

    public class GetCardResponse
    {
        public string Id { get; set; }
        public string FirstSixDigits { get; set; }
        public string LastFourDigits { get; set; }
        public string Brand { get; set; }
        public string HolderName { get; set; }
    }
}
