/*
 * Declares three Getnet calls: getting an auth token, getting a card token, and a credit payment
 * that takes an access token and seller id.
 */
using Norvorio.Payment.Services.Getnet.GetNet.API.Request;

namespace Norvorio.Payment.Services.Getnet.GetNet.API
{
    public interface IGetnetPaymentService
    {
        AuthTokenResponse GetAuthToken(AuthTokenRequest authTokenRequest);
        CardTokenResponse GetCardToken(CardTokenRequest request);
        /// <summary>
        /// The access token and seller id are passed with each call.
        /// </summary>
        CreditPaymentResponse PayWithCredit(CreditPaymentRequest creditPaymentRequest, string acesstoken, string getnetSellerId);
    }
}
