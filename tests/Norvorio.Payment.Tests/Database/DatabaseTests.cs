/*
 * Exercises the payment data-access layer directly against a live database: each test inserts rows
 * through the repositories and reads them back, or checks the error code a refusal raises as
 * DataAccessException. xUnit constructs the class once per test, so the shared PaymentRepository
 * and the cielo-client sale client id are set up again before every test. NewUser and
 * NewTransaction insert fresh rows keyed by new Guids, so tests do not collide with each other or
 * with rows left by earlier runs. Every inserted transaction belongs to the cielo-client sale
 * client.
 */
using System;
using System.Linq;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Repositories;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Entities.Enums;
using Xunit;

namespace Norvorio.Payment.Tests.Database
{
    /// <summary>Repository methods against the schema, procedures and seed of database/ (loaded by scripts/db.sh).</summary>
    public class DatabaseTests
    {
        readonly PaymentRepository _payments = new PaymentRepository();
        /// <summary>
        /// Read once per test instance; GetConfiguration answers null for an unknown client (see
        /// the theory below), so a missing cielo-client seed makes construction itself fail for
        /// every test here.
        /// </summary>
        readonly long _cielo = new SaleConfigurationRepository().GetConfiguration("cielo-client").SaleClientId;

        /// <summary>
        /// The repository gets a log4net logger before any test calls it.
        /// </summary>
        public DatabaseTests() { _payments.setLog(log4net.LogManager.GetLogger(typeof(DatabaseTests))); }

        User NewUser()
        {
            // The 11-character fiscal document is cut from a new Guid's hex digits, so each call
            // inserts a different document; Include is expected to fill in the Id and ExternalId
            // that the tests read back.
            var user = new User { FullName = "Ana Teste", Email = "ana@teste.com", FiscalDocument = Guid.NewGuid().ToString("N").Substring(0, 11), FiscalDocumentType = "CPF", SaleClientId = _cielo };
            new UserRepository().Include(user);
            return user;
        }

        Transaction NewTransaction(User user, string clientOrderId = null, int status = 1)
        {
            // A null user leaves UserId 0, which registration accepts (the error tests build on
            // that); the fixed 1500 cents, acquirer name and NSU are the values the update test
            // expects to survive.
            var t = new Transaction { UserId = user?.Id ?? 0, SaleClientId = _cielo, SaleTransactionId = Guid.NewGuid().ToString(), ClientOrderId = clientOrderId ?? Guid.NewGuid().ToString(),
                OrderKey = Guid.NewGuid().ToString(), AquirerName = "Cielo", AmmountInCents = 1500, CtfNsu = "nsu", OperationId = 1, TransactionStatusId = status, Success = true, OrderStatusId = 1 };
            // RegisterTransaction is expected to set t.Id; the update test checks that it is
            // positive.
            _payments.RegisterTransaction(t);
            return t;
        }

        /// <summary>
        /// Each of the six seeded modes must have a configuration, a sale client keyed
        /// "&lt;mode&gt;-client" and the secret "&lt;mode&gt;-secret".
        /// </summary>
        [Theory]
        [InlineData("stone"), InlineData("mundipagg"), InlineData("cielo"), InlineData("getnet"), InlineData("mercadopago"), InlineData("picpay")]
        public void Seeded_client_has_its_mode_sale_client_and_notification_secret(string mode)
        {
            var repository = new SaleConfigurationRepository();
            SalesConfiguration configuration = repository.GetConfiguration(mode + "-client");
            // The configuration's Description carries the mode as its first '|'-separated field.
            Assert.Equal(mode, configuration.Description.Split('|')[0]);
            Assert.Equal(mode + "-client", new SaleClientRepository().Get(configuration.SaleClientId).SaleClientKey);
            Assert.True(repository.IsValidSaleClient(mode + "-client", mode + "-secret"));
            // The same client with another secret must be refused, so the check pairs the key with
            // its secret.
            Assert.False(repository.IsValidSaleClient(mode + "-client", "wrong"));
            Assert.Null(repository.GetConfiguration("no-such-client"));
        }

        [Fact]
        public void User_address_card_and_instant_buy_key_are_found_by_the_key()
        {
            User user = NewUser();
            // Single throws unless exactly one user has this external id.
            Assert.Equal(user.ExternalId, new UserRepository().GetUsers(user.ExternalId).Single().ExternalId);
            var addresses = new AddressRepository();
            var address = new Address { City = "São Paulo", Country = "BR", District = "Sé", HouseNumber = 10, State = "SP", Street = "Rua A", ZipCode = "01000-000", Type = AddressType.Commercial };
            // Addresses and cards are attached by the user's ExternalId, not by the numeric Id.
            addresses.Include(user.ExternalId, address);
            var card = new PaymentInfomation { MaskedCreditCard = "411111****1111", HolderName = "ANA", CreditCardBrand = "VISA", ValidThru = new DateTime(2030, 12, 1), IsValid = true, PMCode = 1 };
            var cards = new PaymentInformationRepository();
            cards.Include(user.ExternalId, card);
            string key = Guid.NewGuid().ToString();
            // The key is bound to this user, address and card together; each lookup below finds
            // its part of the triple through the key alone.
            cards.AddOrUpdateInstantBuyKey(key, user, address, card);

            Assert.Equal(key, cards.GetInstantBuyInformation(user, address, card));
            Assert.Equal(user.Id, new UserRepository().GetUsers(instantBuyKey: key).Single().Id);
            Assert.Equal(AddressType.Commercial, addresses.GetAddresses(user.ExternalId, instantBuyKey: key).Single().Type);
            Assert.Equal(card.Id, cards.GetPaymentInfomations(user.ExternalId, key).Single().Id);

            addresses.Inactivate(user.ExternalId, address);
            // After Inactivate the default listing no longer returns the address; the test checks
            // only the listing and not whether the row is deleted.
            Assert.Empty(addresses.GetAddresses(user.ExternalId));
        }

        [Fact]
        public void Update_keeps_columns_sent_as_null_and_a_cancelled_sale_gets_locked()
        {
            Transaction t = NewTransaction(NewUser());
            Assert.True(t.Id > 0);
            // Only the key, status, success and order status are set here, so the other columns
            // are sent as null or default; the next assertion shows that the stored amount,
            // acquirer and NSU are kept.
            _payments.UpdateStatus(new Transaction { SaleTransactionId = t.SaleTransactionId, TransactionStatusId = 6, Success = true, OrderStatusId = 1 });
            Transaction stored = _payments.GetPayment(t.SaleTransactionId);
            // The values are boxed, so each expected literal must have the same type as the
            // property it is compared with: an int 1500 is not equal to a boxed long 1500.
            Assert.Equal(new object[] { 6, 1500, "Cielo", "nsu", 'A', false }, new object[] { stored.TransactionStatusId, stored.AmmountInCents, stored.AquirerName, stored.CtfNsu, stored.Status, stored.IsLocked });

            stored.TransactionStatusId = 8;
            // Moving the sale to status 8 (described as Cancelada by the admin query below) is
            // what sets IsLocked.
            _payments.UpdateTransaction(stored);
            Assert.True(_payments.GetPayment(t.SaleTransactionId).IsLocked);
            // The history holds every status in order, including the 1 written when the
            // transaction was registered.
            Assert.Equal(new[] { 1, 6, 8 }, _payments.GetPaymentHistories(t.SaleTransactionId).Select(h => h.TransactionStatusId));
        }

        [Fact]
        public void Refusals_come_back_as_positive_result_codes()
        {
            Transaction t = NewTransaction(null);
            // Registering the same transaction a second time, with the same SaleTransactionId,
            // comes back as code 2.
            Assert.Equal(2, Assert.Throws<DataAccessException>(() => _payments.RegisterTransaction(t)).ErrorCode);
            // Updates aimed at a key or id that matches no row come back as code 1, as on the next
            // two lines.
            Assert.Equal(1, Assert.Throws<DataAccessException>(() => _payments.UpdateTransaction(new Transaction { SaleTransactionId = "none" })).ErrorCode);
            Assert.Equal(1, Assert.Throws<DataAccessException>(() => _payments.UpdatePaymentStatusByReferenceId("none", true)).ErrorCode);
            Assert.Equal(1, Assert.Throws<DataAccessException>(() => new UserRepository().Update(new User { Id = -1 })).ErrorCode);
            // These day-first report dates come back as code 3, while the report in the filter
            // test accepts yyyy-MM-dd.
            Assert.Equal(3, Assert.Throws<DataAccessException>(() => _payments.GenerateReport("14/12/2026", "15/12/2026", _cielo)).ErrorCode);
        }

        [Fact]
        public void Payment_filters_are_optional_and_combine()
        {
            User user = NewUser();
            Transaction first = NewTransaction(user), second = NewTransaction(user);
            Assert.Equal(2, _payments.GetPayments(user.ExternalId).Count());
            // The filters combine: the client NSU is matched against ClientOrderId and the sale
            // client key narrows the result to cielo-client, leaving only the second transaction.
            Assert.Equal(second.Id, _payments.GetPayments(user.ExternalId, clientNsu: second.ClientOrderId, saleClientKey: "cielo-client").Single().Id);
            // The same user's payments under another sale client key give an empty result.
            Assert.Empty(_payments.GetPayments(user.ExternalId, saleClientKey: "stone-client"));
            Assert.Equal(first.Id, _payments.GetTransactionByOrderKey(first.OrderKey).Id);
            Assert.True(_payments.TransactionExists(first.ClientOrderId, _cielo));
            // The lookup by client NSU answers the user's ExternalId, not the numeric Id.
            Assert.Equal(user.ExternalId, _payments.GetUSerIdByClientNsu("cielo-client", first.ClientOrderId));
            // The report takes yyyy-MM-dd strings in local time, so today's range covers the rows
            // just inserted.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.Contains(_payments.GenerateReport(today, today, _cielo), r => r.Id == first.Id);
        }

        [Fact]
        public void Admin_payments_count_every_match_before_paging()
        {
            User user = NewUser();
            NewTransaction(user); NewTransaction(user); NewTransaction(user, status: 8);
            // With both paging arguments set to 2, the page holds a single row while total still
            // counts all three matches found before paging.
            var page = _payments.GetAdminPayments(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), null, null, null, 2, 2, out int total, userExternalId: user.ExternalId);
            Assert.Equal(3, total);
            Assert.Equal("Ana Teste", page.Single().FullName);
            // The status filter is a comma-separated id list; "8,12" matches only the third row,
            // and int.MaxValue is passed as a paging argument.
            var cancelled = _payments.GetAdminPayments(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), "1", "8,12", null, int.MaxValue, 1, out total, userExternalId: user.ExternalId);
            Assert.Equal(new[] { "Cancelada" }, cancelled.Select(c => c.TransactionStatusDesc));
            Assert.Equal(1, total);
        }

        [Fact]
        public void Pix_payment_carries_its_qr_code_and_is_marked_paid()
        {
            var info = new PaymentInfomation { PMCode = 2, QrCodeContent = "pix-code", QrCodeImage = "pix-image" };
            // A Pix payment record has no owner here, so it is included with a null external id
            // and carries its QR content instead of card data.
            new PaymentInformationRepository().Include(null, info);
            var t = new Transaction { SaleClientId = _cielo, SaleTransactionId = Guid.NewGuid().ToString(), PaymentInfoId = info.Id, AmmountInCents = 990, TransactionStatusId = 4, OrderStatusId = 1 };
            _payments.RegisterTransaction(t);

            // The transaction is addressed by its numeric Id as a string; true means the stored
            // payment was marked paid.
            Assert.True(_payments.UpdatePaymentStatusByTransactionId(t.Id.ToString(), true));
            Transaction paid = _payments.GetPaymentByTransactionId(t.Id.ToString());
            Assert.Equal(new object[] { "pix-code", "pix-image", true, 'A' }, new object[] { paid.QrCode, paid.QrCodeImage, paid.Success, paid.Status });
            // Going by reference maps the SaleTransactionId back to the numeric Id.
            Assert.Equal(t.Id, (long)_payments.GetTransactionByReference(t.SaleTransactionId));
        }

        [Fact]
        public void Errors_analyses_capture_retries_and_lookups_are_read_back()
        {
            Transaction t = NewTransaction(null);
            var error = new Error { TransactionId = t.Id, Category = "Gateway" };
            error.ErrorItems.Add(new ErrorItem { Description = "invalid card", ErrorCode = 14, ErrorField = "CardNumber", Severity = "Error" });
            _payments.RegisterTransactionError(error);
            // The error is found through the sale client key and the client order id; the first
            // argument is left null.
            Error read = _payments.GetTransactionError(null, "cielo-client", t.ClientOrderId);
            Assert.Equal(new object[] { error.Id, t.Id, "Gateway", 14 }, new object[] { read.Id, read.TransactionId, read.Category, read.ErrorItems.Single().ErrorCode });

            _payments.AddOrUpdateAntiFraud(t.SaleTransactionId, new AntiFraudAnalysis { StatusId = 1, Score = 10.5m });
            // A second analysis for the same sale replaces the first instead of adding a row, so
            // only the later score is read back.
            _payments.AddOrUpdateAntiFraud(t.SaleTransactionId, new AntiFraudAnalysis { StatusId = 2, Score = 20.25m });
            Assert.Equal(20.25m, _payments.GetTransactionAnalyses(t.SaleTransactionId).Single().Score);

            string request = Guid.NewGuid().ToString();
            // The payment info id is built from the transaction id to make it differ on each run,
            // e.g. Id 42 gives 900042; the same number later clears the row.
            _payments.InsNotCapturedTransaction(request, "timeout", 900000 + t.Id, 7, 1500);
            // ViewNotCapturedTransaction is queried through Cast<RequestItems> so that the
            // predicate can read RequestId.
            Assert.Contains(_payments.ViewNotCapturedTransaction().Cast<RequestItems>(), r => r.RequestId == request);
            Assert.Equal(1500, _payments.GetPaymentErrorData(request).Amount);
            // Once marked by its payment info id, the request no longer appears among the pending
            // rows.
            _payments.UpdNotCapturedTransaction(900000 + t.Id);
            Assert.DoesNotContain(_payments.ViewNotCapturedTransaction().Cast<RequestItems>(), r => r.RequestId == request);

            var lookups = new SideInformationRepository();
            // The status lookup is keyed by status id; id 12 is described as Chargeback.
            Assert.Equal("Chargeback", lookups.GetTransactionStatus()[12]);
            Assert.NotEmpty(lookups.GetOrderStatus());
            Assert.NotEmpty(lookups.GetOperationTypes());
        }

        [Fact]
        public void Request_and_operation_logs_are_stored()
        {
            var logs = new RestLogs();
            // saveLog returns the new log id; the acquirer log passes the caller's id as its last
            // argument to link the two.
            long caller = logs.saveLog(new ObjectModel { Header = "h", Body = "b" }, RestLogs.RequirerType.Applicant, 1, 0);
            long acquirer = logs.saveLog(new ObjectModel { Header = "h", Body = "b" }, RestLogs.RequirerType.Acquirer, 0, caller);
            Assert.True(caller > 0 && acquirer > caller);
            // An applicant log is updated through the caller id in the last argument, and an
            // acquirer log through its own id in the third.
            Assert.True(logs.updLog(new ObjectModel(), RestLogs.RequirerType.Applicant, 0, caller));
            Assert.True(logs.updLog(new ObjectModel(), RestLogs.RequirerType.Acquirer, acquirer, 0));
            // An id that matches no log makes updLog answer false.
            Assert.False(logs.updLog(new ObjectModel(), RestLogs.RequirerType.Acquirer, -1, 0));

            // A fresh context Guid lets the read-back below find exactly this log among all the
            // others.
            string context = Guid.NewGuid().ToString();
            var repository = new LogRepository();
            repository.RegisterLog(Log.CreateLog("message", "details", Logs.Entities.Enums.Layers.Data, Logs.Entities.Enums.Categories.Warning, context));
            Assert.Equal("details", repository.Get(null, null, context).Single().Details);
        }
    }
}
