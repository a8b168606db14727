using System;
using Moq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.Exceptions;
using Xunit;

namespace Norvorio.Payment.Tests.Services
{
    /// <summary>
    /// Stone payments through PaymentService, against the in-memory Stone SDK stand-in (the jobs themselves are tested over HTTP in Jobs/StoneTests).
    /// </summary>
    public class PaymentServiceTests
    {
        [Fact]
        public void Query_of_an_order_unknown_to_Stone_throws_not_found()
        {
            var configurations = new Mock<ISaleConfigurationRepository>();
            configurations.Setup(c => c.GetConfiguration("client")).Returns(new SalesConfiguration { SaleClientId = 5, MerchantKey = Guid.NewGuid().ToString(), AquirerUrl = "https://stone.invalid/" });
            var payments = new Mock<IPaymentRepository>();
            payments.Setup(p => p.GetPayments(null, "s9", null, null, "client")).Returns(new[] { new Transaction { Success = true, OrderKey = Guid.NewGuid().ToString() } });
            var service = new PaymentService(payments.Object, new Mock<IPaymentInformationRepository>().Object, new Mock<IUserRepository>().Object,
                new Mock<IAddressRepository>().Object, configurations.Object, new Mock<ISaleClientRepository>().Object);

            var ex = Assert.Throws<NoDataFoundException>(() => service.GetPayment("client", saleTransactionId: "s9"));

            Assert.Equal("Transação não encontrada na Stone", ex.Message);
        }
    }
}
