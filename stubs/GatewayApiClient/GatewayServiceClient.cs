// Stand-in for the Stone gateway SDK client (GatewayApiClient.GatewayServiceClient): no network; sales
// are kept in memory for the process. A card is authorized when its number passes the Luhn check, its
// expiry is not past and the amount is above 0; a decline is still 201 Created, a malformed request 400.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GatewayApiClient.DataContracts;
using GatewayApiClient.DataContracts.EnumTypes;
using GatewayApiClient.EnumTypes;
using GatewayApiClient.Utility;

namespace GatewayApiClient.EnumTypes
{
    public enum ManageOperationEnum { Capture, Void }
}

namespace GatewayApiClient.Utility
{
    public class HttpResponse<T>
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public T Response { get; set; }
    }
}

namespace GatewayApiClient
{
    public class GatewayServiceClient
    {
        /// <summary>
        /// The stub ignores merchantKey and hostUri; the SDK client sends each request to the
        /// gateway at hostUri and authenticates it with merchantKey.
        /// </summary>
        public GatewayServiceClient(Guid merchantKey, Uri hostUri)
        {
            Sale = new SaleResource();
        }

        public SaleResource Sale { get; }
    }

    public class SaleResource
    {
        private static readonly Dictionary<Guid, List<CreditCardTransactionResult>> Orders = new Dictionary<Guid, List<CreditCardTransactionResult>>();
        private static readonly Dictionary<Guid, CreditCard> Cards = new Dictionary<Guid, CreditCard>();

        public HttpResponse<CreateSaleResponse> Create(CreateSaleRequest request)
        {
            lock (Orders)
            {
                var transactions = request?.CreditCardTransactionCollection ?? new List<CreditCardTransaction>();
                var errors = transactions.Where(t => t.CreditCard == null || (t.CreditCard.InstantBuyKey == null ? string.IsNullOrEmpty(t.CreditCard.CreditCardNumber) : !Cards.ContainsKey(t.CreditCard.InstantBuyKey.Value)))
                    .Select(t => Error("CreditCard", "Cartão não informado ou InstantBuyKey desconhecida.")).ToList();
                if (!transactions.Any())
                    errors.Add(Error("CreditCardTransactionCollection", "Nenhuma transação de cartão informada."));
                if (errors.Any())
                    return new HttpResponse<CreateSaleResponse> { HttpStatusCode = HttpStatusCode.BadRequest, Response = new CreateSaleResponse { ErrorReport = new ErrorReport { Category = "RequestError", ErrorItemCollection = errors } } };

                var orderKey = Guid.NewGuid();
                var results = transactions.Select(t => Authorize(t, request.Buyer, request.Options != null && request.Options.IsAntiFraudEnabled)).ToList();
                Orders[orderKey] = results;
                return new HttpResponse<CreateSaleResponse>
                {
                    HttpStatusCode = HttpStatusCode.Created,
                    Response = new CreateSaleResponse
                    {
                        OrderResult = new OrderResult { OrderKey = orderKey, OrderReference = request.Order?.OrderReference, CreateDate = DateTime.UtcNow },
                        CreditCardTransactionResultCollection = results
                    }
                };
            }
        }

        /// <summary>Capture moves an authorized transaction to captured; Void cancels an authorized or captured one.</summary>
        public HttpResponse<ManageSaleResponse> Manage(ManageOperationEnum operation, Guid orderKey)
        {
            lock (Orders)
            {
                List<CreditCardTransactionResult> results;
                if (!Orders.TryGetValue(orderKey, out results))
                    return new HttpResponse<ManageSaleResponse> { HttpStatusCode = HttpStatusCode.NotFound, Response = new ManageSaleResponse { ErrorReport = NotFound() } };

                foreach (var result in results)
                {
                    var status = result.CreditCardTransactionStatus;
                    result.Success = operation == ManageOperationEnum.Capture ? status == CreditCardTransactionStatusEnum.AuthorizedPendingCapture
                        : status == CreditCardTransactionStatusEnum.AuthorizedPendingCapture || status == CreditCardTransactionStatusEnum.Captured;
                    if (!result.Success)
                    {
                        result.AcquirerMessage = "Operação não permitida no status " + status;
                        continue;
                    }
                    result.CreditCardTransactionStatus = operation == ManageOperationEnum.Capture ? CreditCardTransactionStatusEnum.Captured : CreditCardTransactionStatusEnum.Voided;
                    if (operation == ManageOperationEnum.Capture)
                        result.CapturedAmountInCents = result.AuthorizedAmountInCents;
                    else
                        result.VoidedAmountInCents = result.AmountInCents;
                    result.AcquirerMessage = operation == ManageOperationEnum.Capture ? "Transação capturada" : "Transação cancelada";
                }
                return new HttpResponse<ManageSaleResponse> { HttpStatusCode = HttpStatusCode.OK, Response = new ManageSaleResponse { CreditCardTransactionResultCollection = results } };
            }
        }

        public HttpResponse<QueryOrderResponse> QueryOrder(Guid orderKey)
        {
            lock (Orders)
            {
                List<CreditCardTransactionResult> results;
                if (!Orders.TryGetValue(orderKey, out results))
                    return new HttpResponse<QueryOrderResponse> { HttpStatusCode = HttpStatusCode.NotFound, Response = new QueryOrderResponse { ErrorReport = NotFound() } };
                return new HttpResponse<QueryOrderResponse> { HttpStatusCode = HttpStatusCode.OK, Response = new QueryOrderResponse { OrderKey = orderKey, CreditCardTransactionResultCollection = results } };
            }
        }

        /// <summary>
        /// No acquirer is asked. Approval comes only from CardRules applied to the card data.
        /// Anti-fraud approves with a fixed score of 0 when the buyer has both a document number
        /// and an e-mail, and otherwise reproves with 100. The gateway instead runs a real
        /// analysis.
        /// </summary>
        private static CreditCardTransactionResult Authorize(CreditCardTransaction transaction, Buyer buyer, bool antiFraud)
        {
            var card = transaction.CreditCard.InstantBuyKey == null ? transaction.CreditCard : Cards[transaction.CreditCard.InstantBuyKey.Value];
            string code = CardRules.ReturnCode(card.CreditCardNumber, card.ExpMonth, card.ExpYear, transaction.AmountInCents);
            var instantBuyKey = transaction.CreditCard.InstantBuyKey;
            if (code == "00" && instantBuyKey == null)
            {
                instantBuyKey = Guid.NewGuid();
                Cards[instantBuyKey.Value] = card;
            }
            var number = card.CreditCardNumber ?? string.Empty;
            var random = new Random();
            return new CreditCardTransactionResult
            {
                TransactionKey = Guid.NewGuid(),
                TransactionReference = transaction.TransactionReference,
                TransactionIdentifier = random.Next(100000, 999999).ToString(),
                UniqueSequentialNumber = random.Next(100000, 999999).ToString(),
                AcquirerName = "Stone",
                AcquirerReturnCode = code,
                AcquirerMessage = code == "00" ? "Transação autorizada" : code == "14" ? "Cartão inválido" : code == "54" ? "Cartão vencido" : "Valor inválido",
                AuthorizationCode = code == "00" ? random.Next(100000, 999999).ToString() : null,
                AmountInCents = transaction.AmountInCents,
                AuthorizedAmountInCents = code == "00" ? transaction.AmountInCents : 0,
                CreditCardTransactionStatus = code == "00" ? CreditCardTransactionStatusEnum.AuthorizedPendingCapture : CreditCardTransactionStatusEnum.NotAuthorized,
                Success = code == "00",
                CreditCard = new CreditCardData
                {
                    MaskedCreditCardNumber = number.Length > 10 ? number.Substring(0, 6) + new string('*', number.Length - 10) + number.Substring(number.Length - 4) : number,
                    CreditCardBrand = card.CreditCardBrand,
                    InstantBuyKey = code == "00" ? instantBuyKey : null
                },
                AntiFraudAnalysisResult = !antiFraud ? null : buyer != null && !string.IsNullOrEmpty(buyer.DocumentNumber) && !string.IsNullOrEmpty(buyer.Email)
                    ? new AntiFraudAnalysisResult { AntiFraudAnalysisStatus = AntiFraudAnalysisStatusEnum.Approved, ReturnCode = "00", ReturnMessage = "Aprovado", Score = 0 }
                    : new AntiFraudAnalysisResult { AntiFraudAnalysisStatus = AntiFraudAnalysisStatusEnum.Reproved, ReturnCode = "01", ReturnMessage = "Comprador sem documento ou e-mail", Score = 100 }
            };
        }

        private static ErrorItem Error(string field, string description)
        {
            return new ErrorItem { ErrorCode = 400, ErrorField = field, Description = description, SeverityCode = "Error" };
        }

        private static ErrorReport NotFound()
        {
            return new ErrorReport { Category = "NotFound", ErrorItemCollection = new List<ErrorItem> { new ErrorItem { ErrorCode = 404, ErrorField = "OrderKey", Description = "Pedido não encontrado.", SeverityCode = "Error" } } };
        }
    }
}
