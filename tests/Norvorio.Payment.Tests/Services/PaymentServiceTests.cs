using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Moq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Xunit;

namespace Norvorio.Payment.Tests.Services
{
    /// <summary>
    /// Stone payments through PaymentService, against the in-memory Stone SDK stand-in.
    /// </summary>
    public class PaymentServiceTests
    {
        readonly Mock<IPaymentRepository> _payments = new Mock<IPaymentRepository>();
        readonly Mock<IPaymentInformationRepository> _paymentInformations = new Mock<IPaymentInformationRepository>();
        readonly Mock<IUserRepository> _users = new Mock<IUserRepository>();
        readonly List<Transaction> _registered = new List<Transaction>();
        readonly List<Transaction> _updated = new List<Transaction>();
        readonly List<Error> _errors = new List<Error>();
        readonly PaymentService _service;

        static readonly User User = new User { Id = 3, ExternalId = "u1", FullName = "Ana Souza", Email = "ana@example.com", FiscalDocument = "12345678909" };
        static readonly PaymentInfomation Card = new PaymentInfomation { Id = 9, UserId = 3 };

        public PaymentServiceTests()
        {
            var configurations = new Mock<ISaleConfigurationRepository>();
            configurations.Setup(c => c.GetConfiguration("client")).Returns(new SalesConfiguration { SaleClientId = 5, MerchantKey = Guid.NewGuid().ToString(), AquirerUrl = "https://stone.invalid/" });
            var saleClients = new Mock<ISaleClientRepository>();
            saleClients.Setup(c => c.Get(5)).Returns(new SaleClient { Id = 5 });
            _payments.Setup(p => p.RegisterTransaction(It.IsAny<Transaction>())).Callback<Transaction>(t => { t.Id = 77; _registered.Add(t); });
            _payments.Setup(p => p.UpdateTransaction(It.IsAny<Transaction>())).Callback<Transaction>(t => _updated.Add(t));
            _payments.Setup(p => p.RegisterTransactionError(It.IsAny<Error>())).Callback<Error>(e => _errors.Add(e));
            _service = new PaymentService(_payments.Object, _paymentInformations.Object, _users.Object, new Mock<IAddressRepository>().Object, configurations.Object, saleClients.Object);
        }

        PaymentTransaction Pay(long cardNumber, int valueInCents = 2500)
        {
            var payment = new PaymentTransaction { ClientOrderId = "order-1", CardNumber = cardNumber, ValidThru = DateTime.Today.AddYears(2), SecurityCode = "123", HolderName = "ANA SOUZA", CreditCardBrand = "Visa", ValueInCents = valueInCents };
            _service.Include("client", User, null, Card, payment, null);
            return payment;
        }

        [Fact]
        public void Authorized_sale_is_stored_then_captured()
        {
            var payment = Pay(4111111111111111);

            Assert.True(payment.Succeeded);
            var sale = Assert.Single(_registered);
            Assert.Equal(payment.TransactionId, sale.SaleTransactionId);
            Assert.True(sale.Success);
            Assert.Equal(1, sale.TransactionStatusId);
            Assert.Equal(2500, sale.AuthorizedAmmountInCents);
            Assert.Equal("411111******1111", sale.MaskedCreditCardNumber);
            Assert.True(Guid.TryParse(sale.CardIdInstantBuy, out _));
            var capture = Assert.Single(_updated);
            Assert.Equal(6, capture.TransactionStatusId);
            Assert.Equal(2500, capture.CapturedAmmountInCents);
            Assert.Equal(9, capture.PaymentInfoId);
            Assert.Empty(_errors);
        }

        [Theory]
        [InlineData(4111111111111112, 2500, "14")]
        [InlineData(4111111111111111, 0, "13")]
        public void Declined_sale_is_stored_as_failed_without_capture_or_error(long cardNumber, int valueInCents, string returnCode)
        {
            var payment = Pay(cardNumber, valueInCents);

            Assert.True(payment.Succeeded);
            var sale = Assert.Single(_registered);
            Assert.False(sale.Success);
            Assert.Equal(3, sale.TransactionStatusId);
            Assert.Equal(returnCode, sale.AquirerReturnCode);
            Assert.Equal(valueInCents, sale.AmmountInCents);
            Assert.Null(sale.CardIdInstantBuy);
            Assert.Empty(_updated);
            Assert.Empty(_errors);
        }

        [Fact]
        public void Refused_request_registers_its_errors_and_throws()
        {
            var unknownKey = Guid.NewGuid().ToString();
            _users.Setup(u => u.GetUsers(null, null, 5, unknownKey)).Returns(new[] { User });
            _paymentInformations.Setup(p => p.GetPaymentInfomations("u1", unknownKey)).Returns(new[] { Card });

            var ex = Assert.Throws<StoneTransactionException>(() => _service.Include("client", unknownKey, "order-2", 1000));

            Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
            Assert.Equal("RequestError", ex.Category);
            Assert.False(Assert.Single(_registered).Success);
            var error = Assert.Single(_errors);
            Assert.Equal(77, error.TransactionId);
            Assert.NotEmpty(error.ErrorItems);
            Assert.Empty(_updated);
        }

        [Fact]
        public void Cancel_voids_the_captured_sale()
        {
            Pay(4111111111111111);
            var sale = _registered.Single();
            _payments.Setup(p => p.GetPayments("u1", sale.SaleTransactionId, null, null, null)).Returns(new[] { sale });

            _service.Cancel("client", "u1", sale.SaleTransactionId, 0);

            Assert.Equal(8, sale.TransactionStatusId);
            Assert.Equal(2500, sale.RefundedCents);
            Assert.Same(sale, _updated.Last());
        }

        [Fact]
        public void Query_of_an_order_unknown_to_Stone_throws_not_found()
        {
            _payments.Setup(p => p.GetPayments(null, "s9", null, null, "client")).Returns(new[] { new Transaction { Success = true, OrderKey = Guid.NewGuid().ToString() } });

            var ex = Assert.Throws<NoDataFoundException>(() => _service.GetPayment("client", saleTransactionId: "s9"));

            Assert.Equal("Transação não encontrada na Stone", ex.Message);
        }

        [Fact]
        public void Notification_for_an_unknown_order_throws_not_found()
        {
            _payments.Setup(p => p.GetPaymentByTransactionInformation("k1")).Returns(new List<Transaction>());

            var ex = Assert.Throws<NoDataFoundException>(() => _service.Update(new TransactionNotification { OrderKey = "k1" }));

            Assert.Equal("Nenhuma transação encontrada para a notificação recebida.", ex.Message);
        }
    }
}
