/*
 * Tests the extension methods that turn gateway results into stored payment records, with no
 * service or repository involved. They cover card data into a payment information record, Stone
 * manage and sale responses into a transaction's status or an error record, and Stone
 * notifications applied to an existing transaction. MundiPagg order responses become a new or a
 * cancelled transaction. Each case builds the gateway object in memory and checks the fields the
 * adapter copies or derives.
 */
using System;
using System.Collections.Generic;
using System.Net;
using GatewayApiClient.DataContracts;
using GatewayApiClient.DataContracts.EnumTypes;
using GatewayApiClient.Utility;
using MundiAPI.PCL.Models;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Extensions;
using Xunit;

namespace Norvorio.Payment.Tests.Services
{
    public class PaymentTransactionExtensionTests
    {
        [Fact]
        public void Stored_card_is_masked_and_recognised_by_its_salted_hash_only()
        {
            // The mask keeps the first seven and last five of the sixteen digits around four
            // stars. EvaluationData holds GetSaltHash of the number: it equals the hash of the
            // same card, differs from another card's hash and does not contain the plain digits.
            var info = new PaymentTransaction { CardNumber = 4111111111111111, HolderName = "ANA", CreditCardBrand = "Visa" }.AdaptPaymentInformationFromSaleResponse();

            Assert.Equal("4111111****11111", info.MaskedCreditCard);
            Assert.Equal(4111111111111111L.GetSaltHash(), info.EvaluationData);
            Assert.NotEqual(5555555555554444L.GetSaltHash(), info.EvaluationData);
            Assert.DoesNotContain("4111111111111111", info.EvaluationData);
        }

        /// <summary>
        /// Each Stone card status sets the stored id: authorized pending capture gives 1, captured
        /// 6, not authorized 3 and voided 8. Success is copied from the result either way.
        /// </summary>
        [Theory]
        [InlineData(CreditCardTransactionStatusEnum.AuthorizedPendingCapture, true, 1)]
        [InlineData(CreditCardTransactionStatusEnum.Captured, true, 6)]
        [InlineData(CreditCardTransactionStatusEnum.NotAuthorized, false, 3)]
        [InlineData(CreditCardTransactionStatusEnum.Voided, true, 8)]
        public void Stone_result_sets_status_success_and_amounts(CreditCardTransactionStatusEnum status, bool success, int statusId)
        {
            // A single card result is used, with 1200 captured against 1500 authorized, so a
            // captured amount taken from the wrong field would show.
            var response = new HttpResponse<ManageSaleResponse>
            {
                HttpStatusCode = HttpStatusCode.OK,
                Response = new ManageSaleResponse { CreditCardTransactionResultCollection = new List<CreditCardTransactionResult> { new CreditCardTransactionResult { CreditCardTransactionStatus = status, Success = success, AmountInCents = 1500, AuthorizedAmountInCents = 1500, CapturedAmountInCents = 1200 } } }
            };

            // The transaction passed in starts at status 1 with success. The result must keep its
            // sale id s1 while status, success and the three amounts come from the response.
            var updated = response.AdaptTransactionFromManageResponse(new Transaction { SaleTransactionId = "s1", TransactionStatusId = 1, Success = true });

            Assert.Equal(statusId, updated.TransactionStatusId);
            Assert.Equal(success, updated.Success);
            Assert.Equal("s1", updated.SaleTransactionId);
            Assert.Equal(1500, updated.AmmountInCents);
            Assert.Equal(1500, updated.AuthorizedAmmountInCents);
            Assert.Equal(1200, updated.CapturedAmmountInCents);
        }

        [Fact]
        public void Stone_error_report_becomes_the_transaction_error()
        {
            // A 400 answer whose error report holds one item, to show the category and item fields
            // are carried over.
            var response = new HttpResponse<CreateSaleResponse>
            {
                HttpStatusCode = HttpStatusCode.BadRequest,
                Response = new CreateSaleResponse { ErrorReport = new ErrorReport { Category = "RequestError", ErrorItemCollection = new List<GatewayApiClient.DataContracts.ErrorItem> { new GatewayApiClient.DataContracts.ErrorItem { ErrorCode = 400, ErrorField = "CreditCard", Description = "Cartão inválido" } } } }
            };

            // 42 is the transaction id the new error record is tied to.
            var error = response.AdaptErrorFromSaleResponse(42);

            Assert.Equal(42, error.TransactionId);
            Assert.Equal("RequestError", error.Category);
            var item = Assert.Single(error.ErrorItems);
            Assert.Equal("Cartão inválido", item.Description);
            Assert.Equal(400, item.ErrorCode);
        }

        /// <summary>
        /// Captured gives 6, Voided 8 and NotAuthorized 3. Unknown ends at 1, the status the
        /// transaction started with.
        /// </summary>
        [Theory]
        [InlineData("Captured", 6)]
        [InlineData("Voided", 8)]
        [InlineData("NotAuthorized", 3)]
        [InlineData("Unknown", 1)]
        public void Notification_status_and_amounts_are_applied(string status, int statusId)
        {
            // The notification changes this object in place, and the adapter's return value is not
            // read. The starting amount of 100 must be replaced by the notification's 900.
            var transaction = new Transaction { TransactionStatusId = 1, AmmountInCents = 100 };

            new TransactionNotification { AmountInCents = 900, CreditCardTransaction = new CreditCardTransactionNotification { CreditCardTransactionStatus = status, CapturedAmountInCents = 900, AuthorizedAmountInCents = 900 } }
                .AdaptTransactionFromNotification(transaction);

            Assert.Equal(statusId, transaction.TransactionStatusId);
            Assert.Equal(900, transaction.AmmountInCents);
            Assert.Equal(900, transaction.CapturedAmmountInCents);
        }

        /// <summary>
        /// A paid charge gives 6 and sets the captured amount to the charge's 700. Failed gives 3
        /// and pending gives 4, both with no captured amount.
        /// </summary>
        [Theory]
        [InlineData("paid", true, 6, 700)]
        [InlineData("failed", false, 3, null)]
        [InlineData("pending", true, 4, null)]
        public void MundiPagg_order_sets_status_success_and_amounts(string chargeStatus, bool success, int statusId, int? captured)
        {
            var order = new GetOrderResponse
            {
                Id = "or_1",
                Charges = new List<GetChargeResponse> { new GetChargeResponse { Id = "ch_1", Status = chargeStatus, Amount = 700, LastTransaction = new GetTransactionResponse { Success = success, Url = "u", Card = new GetCardResponse { Id = "card_1", FirstSixDigits = "411111", LastFourDigits = "1111" } } } }
            };

            // s1 becomes the sale id. The order id becomes OrderKey, the card id becomes the
            // instant-buy card id, and the first six and last four digits are joined by six stars.
            var transaction = order.AdaptTransactionFromSaleResponse("s1");

            Assert.Equal(statusId, transaction.TransactionStatusId);
            Assert.Equal(success, transaction.Success);
            Assert.Equal(700, transaction.AmmountInCents);
            Assert.Equal(captured, transaction.CapturedAmmountInCents);
            Assert.Equal("or_1", transaction.OrderKey);
            Assert.Equal("card_1", transaction.CardIdInstantBuy);
            Assert.Equal("411111******1111", transaction.MaskedCreditCardNumber);
        }

        [Fact]
        public void MundiPagg_order_with_canceled_charge_is_cancelled()
        {
            // Only the charge's canceled status is set, which is enough to move a transaction at 6
            // to 8.
            var order = new GetOrderResponse { Charges = new List<GetChargeResponse> { new GetChargeResponse { Status = "canceled" } } };

            Assert.Equal(8, order.AdaptTransactionFromCancelSaleResponse(new Transaction { TransactionStatusId = 6 }).TransactionStatusId);
        }
    }
}
