/*
 * Runs PaymentService's Stone paths with mocked repositories and a configuration for "client"
 * whose sale client id is 5, whose merchant key is a new GUID and whose acquirer URL points at an
 * invalid host. Each test makes the repository return a transaction whose order key Stone does not
 * know. The tests then check the error raised by a query and by a cancel, and, for a new sale, the
 * sequence of status writes when storing the capture fails. The Service helper also returns a sale
 * client for id 5, which the query test does without.
 */
using System;
using System.Collections.Generic;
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
    /// Stone payments through PaymentService, against the in-memory Stone SDK stand-in (the jobs themselves are tested over HTTP in Jobs/StoneTests).
    /// </summary>
    public class PaymentServiceTests
    {
        [Fact]
        public void Query_of_an_order_unknown_to_Stone_throws_not_found()
        {
            var configurations = new Mock<ISaleConfigurationRepository>();
            // The .invalid domain is reserved and never resolves, so no real Stone host can
            // answer.
            configurations.Setup(c => c.GetConfiguration("client")).Returns(new SalesConfiguration { SaleClientId = 5, MerchantKey = Guid.NewGuid().ToString(), AquirerUrl = "https://stone.invalid/" });
            var payments = new Mock<IPaymentRepository>();
            // The query passes only the sale id s9 and the client key, so the lookup is set up
            // with the other filters null. The stored row is a success whose random order key
            // Stone has never seen.
            payments.Setup(p => p.GetPayments(null, "s9", null, null, "client")).Returns(new[] { new Transaction { Success = true, OrderKey = Guid.NewGuid().ToString() } });
            var service = new PaymentService(payments.Object, new Mock<IPaymentInformationRepository>().Object, new Mock<IUserRepository>().Object,
                new Mock<IAddressRepository>().Object, configurations.Object, new Mock<ISaleClientRepository>().Object);

            // Only the sale transaction id is given, by name, and the other query filters stay at
            // their defaults.
            var ex = Assert.Throws<NoDataFoundException>(() => service.GetPayment("client", saleTransactionId: "s9"));

            Assert.Equal("Transação não encontrada na Stone", ex.Message);
        }

        static PaymentService Service(Mock<IPaymentRepository> payments)
        {
            var configurations = new Mock<ISaleConfigurationRepository>();
            configurations.Setup(c => c.GetConfiguration("client")).Returns(new SalesConfiguration { SaleClientId = 5, MerchantKey = Guid.NewGuid().ToString(), AquirerUrl = "https://stone.invalid/" });
            var saleClients = new Mock<ISaleClientRepository>();
            saleClients.Setup(c => c.Get(5)).Returns(new SaleClient());
            return new PaymentService(payments.Object, new Mock<IPaymentInformationRepository>().Object, new Mock<IUserRepository>().Object,
                new Mock<IAddressRepository>().Object, configurations.Object, saleClients.Object);
        }

        [Fact]
        public void Cancel_of_an_order_unknown_to_Stone_throws_the_gateways_refusal()
        {
            var payments = new Mock<IPaymentRepository>();
            // Cancel looks the order up by user u1 and sale s1 with no client filter. The fresh
            // GUID order key is unknown to Stone.
            payments.Setup(p => p.GetPayments("u1", "s1", null, null, null)).Returns(new[] { new Transaction { SaleTransactionId = "s1", OrderKey = Guid.NewGuid().ToString() } });

            // Stone's refusal text comes through as the exception message. Because no
            // UpdateTransaction call follows, a refused cancel leaves the stored row as it was.
            var ex = Assert.Throws<StoneTransactionException>(() => Service(payments).Cancel("client", "u1", "s1", 0));

            Assert.Equal("Pedido não encontrado.", ex.Message);
            payments.Verify(p => p.UpdateTransaction(It.IsAny<Transaction>()), Times.Never());
        }

        [Fact]
        public void Sale_whose_capture_is_not_stored_is_voided_and_stored_cancelled()
        {
            Transaction registered = null;
            var updates = new List<int>();
            var payments = new Mock<IPaymentRepository>();
            // The registered transaction gets id 1 and is kept. Later lookups by any sale id
            // return that same object, so the service reads back what it stored.
            payments.Setup(p => p.RegisterTransaction(It.IsAny<Transaction>())).Callback<Transaction>(t => { t.Id = 1; registered = t; });
            payments.Setup(p => p.GetPayments(null, It.IsAny<string>(), null, null, null)).Returns(() => new[] { registered });
            // Each update records the status it writes. Only the first throws, which makes storing
            // the capture fail while the later void can still be stored.
            payments.Setup(p => p.UpdateTransaction(It.IsAny<Transaction>())).Callback<Transaction>(t =>
            {
                updates.Add(t.TransactionStatusId);
                if (updates.Count == 1) throw new InvalidOperationException("update failed");
            });
            var sale = new PaymentTransaction { ClientOrderId = "o1", ValueInCents = 1500, CardNumber = 4111111111111111, ValidThru = new DateTime(2030, 12, 1), SecurityCode = "123", HolderName = "MARIA", CreditCardBrand = "Visa" };

            // The failure of the first update still reaches the caller after the sale has been
            // voided.
            Assert.Throws<InvalidOperationException>(() => Service(payments).Include("client", new User { ExternalId = "u1" }, new Address(), new PaymentInfomation(), sale, null, false));

            // Trace: the capture is written as status 6 and that write throws. The sale is then
            // voided and written as status 8, and no other update follows.
            Assert.Equal(new[] { 6, 8 }, updates);
        }
    }
}
