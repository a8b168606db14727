using System;
using System.Collections.Generic;
using Moq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.Entities;
using Xunit;

namespace Norvorio.Payment.Tests.Services
{
    /// <summary>
    /// MundiPagg payments through MundiPaggService, against the in-memory MundiPagg SDK stand-in.
    /// </summary>
    public class MundiPaggServiceTests
    {
        [Fact]
        public void Card_sale_is_stored_and_its_card_id_pays_the_next_instant_sale()
        {
            var registered = new List<Transaction>();
            var errors = new List<Error>();
            var user = new User { Id = 3, ExternalId = "u1", FullName = "Ana Souza" };
            var card = new PaymentInfomation { Id = 9, UserId = 3 };
            var payments = new Mock<IPaymentRepository>();
            payments.Setup(p => p.RegisterTransaction(It.IsAny<Transaction>())).Callback<Transaction>(registered.Add);
            payments.Setup(p => p.RegisterTransactionError(It.IsAny<Error>())).Callback<Error>(errors.Add);
            var configurations = new Mock<ISaleConfigurationRepository>();
            configurations.Setup(c => c.GetConfiguration("client")).Returns(new SalesConfiguration { SaleClientId = 5, MerchantKey = "sk_test" });
            var saleClients = new Mock<ISaleClientRepository>();
            saleClients.Setup(c => c.Get(5)).Returns(new SaleClient { Id = 5 });
            var users = new Mock<IUserRepository>();
            var paymentInformations = new Mock<IPaymentInformationRepository>();
            var service = new MundiPaggService(payments.Object, paymentInformations.Object, users.Object, new Mock<IAddressRepository>().Object, configurations.Object, saleClients.Object);
            var address = new Address { Street = "Rua A", HouseNumber = 10, ZipCode = "01000000", City = "São Paulo", State = "SP", Country = "Brasil" };

            var payment = new PaymentTransaction { ClientOrderId = "order-1", CardNumber = 4111111111111111, ValidThru = DateTime.Today.AddYears(2), SecurityCode = "123", HolderName = "ANA SOUZA", CreditCardBrand = "Visa", ValueInCents = 1800 };
            service.Include("client", user, address, card, payment, null);

            var sale = Assert.Single(registered);
            Assert.True(payment.Succeeded);
            Assert.Equal(6, sale.TransactionStatusId);
            Assert.Equal(1800, sale.CapturedAmmountInCents);
            Assert.StartsWith("card_", sale.CardIdInstantBuy);

            users.Setup(u => u.GetUsers(null, null, null, sale.CardIdInstantBuy)).Returns(new[] { user });
            paymentInformations.Setup(p => p.GetPaymentInfomations("u1", sale.CardIdInstantBuy)).Returns(new[] { card });
            var instant = service.Include("client", sale.CardIdInstantBuy, "order-2", 900);

            Assert.True(instant.Succeeded);
            Assert.Equal(900, registered[1].AmmountInCents);
            Assert.Equal(6, registered[1].TransactionStatusId);
            Assert.Empty(errors);
        }
    }
}
