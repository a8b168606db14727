// Stand-in for the MundiPagg SDK client (MundiAPI.PCL.MundiAPIClient): no network; orders are kept in
// memory for the process. A card charge is paid when the card number passes the Luhn check, its expiry
// is not past and the amount is above 0, else it fails; a Safetypay charge stays pending with a payment
// URL (on the reserved .invalid domain, as nothing serves it).
using System;
using System.Collections.Generic;
using System.Linq;
using MundiAPI.PCL.Models;

namespace MundiAPI.PCL
{
    /// <summary>
    /// Both keys are ignored in this stub, unlike the MundiAPI SDK client, which sends them as HTTP
    /// basic authentication on each request.
    /// </summary>
    public class MundiAPIClient
    {
        public MundiAPIClient(string secretKey, string password)
        {
        }

        public OrdersController Orders { get; } = new OrdersController();

        public ChargesController Charges { get; } = new ChargesController();
    }

    /// <summary>Thrown for a request the gateway refuses (the SDK's API error).</summary>
    public class ErrorException : Exception
    {
        public ErrorException(string message) : base(message) { }
    }

    public class OrdersController
    {
        internal static readonly Dictionary<string, GetOrderResponse> Store = new Dictionary<string, GetOrderResponse>();
        private static readonly Dictionary<string, CreateCardRequest> Cards = new Dictionary<string, CreateCardRequest>();

        public GetOrderResponse CreateOrder(CreateOrderRequest request)
        {
            if (request?.Payments == null || !request.Payments.Any() || request.Payments.Any(p => p.PaymentMethod != "safetypay" && (p.PaymentMethod != "credit_card" || p.CreditCard == null)))
                throw new ErrorException("The request is invalid: payments with payment_method credit_card (and credit_card) or safetypay are required.");
            lock (Store)
            {
                var order = new GetOrderResponse { Id = "or_" + Guid.NewGuid().ToString("N"), Code = request.Code, Charges = request.Payments.Select(Charge).ToList() };
                Store[order.Id] = order;
                return order;
            }
        }

        /// <summary>
        /// In this stub, an unknown or null order id gives null, unlike the SDK, which throws
        /// ErrorException on the API's not-found response.
        /// </summary>
        public GetOrderResponse GetOrder(string orderId)
        {
            lock (Store)
            {
                GetOrderResponse order;
                return orderId != null && Store.TryGetValue(orderId, out order) ? order : null;
            }
        }

        private static GetChargeResponse Charge(CreatePaymentRequest payment)
        {
            var chargeId = "ch_" + Guid.NewGuid().ToString("N");
            var transaction = new GetTransactionResponse { Id = "tran_" + Guid.NewGuid().ToString("N"), Amount = payment.Amount, AcquirerName = "simulator" };
            if (payment.PaymentMethod == "safetypay")
            {
                transaction.Success = true;
                transaction.Status = "pending";
                transaction.Url = "https://safetypay.invalid/pay/" + chargeId;
                return new GetChargeResponse { Id = chargeId, Status = "pending", Amount = payment.Amount, PaymentMethod = payment.PaymentMethod, LastTransaction = transaction };
            }

            var cardId = payment.CreditCard.CardId;
            CreateCardRequest card = null;
            if (cardId == null ? (card = payment.CreditCard.Card) == null : !Cards.TryGetValue(cardId, out card))
                card = new CreateCardRequest();
            string code = CardRules.ReturnCode(card.Number, card.ExpMonth, card.ExpYear, payment.Amount);
            if (code == "00" && cardId == null)
            {
                cardId = "card_" + Guid.NewGuid().ToString("N");
                Cards[cardId] = card;
            }
            var number = card.Number ?? string.Empty;
            transaction.Success = code == "00";
            transaction.Status = code == "00" ? "captured" : "not_authorized";
            transaction.AcquirerReturnCode = code;
            transaction.AcquirerMessage = code == "00" ? "Transação capturada com sucesso" : code == "14" ? "Cartão inválido" : code == "54" ? "Cartão vencido" : "Valor inválido";
            transaction.AcquirerAuthCode = code == "00" ? new Random().Next(100000, 999999).ToString() : null;
            transaction.AcquirerNsu = new Random().Next(100000, 999999).ToString();
            transaction.Card = new GetCardResponse
            {
                Id = code == "00" ? cardId : null,
                FirstSixDigits = number.Length >= 10 ? number.Substring(0, 6) : null,
                LastFourDigits = number.Length >= 10 ? number.Substring(number.Length - 4) : null,
                Brand = card.Brand,
                HolderName = card.HolderName
            };
            return new GetChargeResponse { Id = chargeId, Status = code == "00" ? "paid" : "failed", Amount = payment.Amount, PaymentMethod = payment.PaymentMethod, LastTransaction = transaction };
        }
    }

    public class ChargesController
    {
        /// <summary>Cancels a paid charge; amount null (or the whole amount) cancels all of it, a smaller amount leaves it paid.</summary>
        public GetCreditCardTransactionResponse CancelCharge(string chargeId, int? amount)
        {
            lock (OrdersController.Store)
            {
                var charge = OrdersController.Store.Values.SelectMany(o => o.Charges).FirstOrDefault(c => c.Id == chargeId);
                if (charge == null)
                    throw new ErrorException("Charge not found: " + chargeId);
                var canceled = charge.Status == "paid" ? Math.Min(amount ?? charge.Amount, charge.Amount) : 0;
                var transaction = new GetTransactionResponse { Id = "tran_" + Guid.NewGuid().ToString("N"), Success = canceled > 0, Status = canceled > 0 ? "voided" : "with_error", Amount = canceled, AcquirerName = "simulator", Card = charge.LastTransaction?.Card };
                transaction.AcquirerMessage = canceled > 0 ? "Cancelamento realizado" : "Cobrança no status " + charge.Status + " não pode ser cancelada";
                if (canceled > 0 && canceled == charge.Amount)
                    charge.Status = "canceled";
                charge.LastTransaction = transaction;
                return new GetCreditCardTransactionResponse { LastTransaction = transaction };
            }
        }
    }
}
