/*
 * Checks MundiPaggService.UpdateStatus with every repository mocked. The stored order or_1 starts
 * as a success, and a notification with order status 3 arrives. The transaction handed to the
 * payment repository's UpdateStatus must then carry status 3 and no longer be a success.
 */
using System;
using Moq;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.Entities;
using Xunit;

namespace Norvorio.Payment.Tests.Services
{
    /// <summary>MundiPaggService operations no route of the service reaches, with mocked repositories.</summary>
    public class MundiPaggServiceTests
    {
        [Fact]
        public void Status_notification_of_a_denied_order_stores_it_failed()
        {
            var payments = new Mock<IPaymentRepository>();
            payments.Setup(p => p.GetPaymentByTransactionInformation("or_1")).Returns(new[] { new Transaction { OrderKey = "or_1", Success = true } });
            var service = new MundiPaggService(payments.Object, new Mock<IPaymentInformationRepository>().Object, new Mock<IUserRepository>().Object,
                new Mock<IAddressRepository>().Object, new Mock<ISaleConfigurationRepository>().Object, new Mock<ISaleClientRepository>().Object);

            // The notification's OrderKey is what ties it to the transaction the mock returns for
            // or_1. Any other key would find nothing to update.
            service.UpdateStatus(new TransactionNotification { OrderKey = "or_1", OrderStatus = "3", CreditCardTransaction = new CreditCardTransactionNotification { StatusChangedDate = DateTime.Now } });

            payments.Verify(p => p.UpdateStatus(It.Is<Transaction>(t => t.TransactionStatusId == 3 && !t.Success)));
        }
    }
}
