/*
 * Exercises the data-access layer against real stored procedures on the PAYMENTSDB database.
 * TestProcedures is an xUnit class fixture: it creates the TST_ procedures and a scratch table
 * once before this class's tests and drops them afterwards. Each test then drives BaseCommand or a
 * repository against them. The tests cover the P_RESULT and P_RESULT_MSG outputs through
 * SideInformationRepository's private lookup reader, reached by reflection, and the conversion of
 * output parameters by GetParameterValue. They also cover how connection and procedure errors
 * surface, and a command that joins another command's transaction.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Reflection;
using MySqlConnector;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Repositories.Entities;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using Xunit;

namespace Norvorio.Payment.Tests.DataAccess
{
    /// <summary>Creates the TST_ procedures these tests call (the real schema's PRC_ ones are left alone).</summary>
    public class TestProcedures : IDisposable
    {
        /// <summary>
        /// Shared with StoredProcedureTests, which builds its commands on the same database.
        /// </summary>
        internal static readonly string Payments = ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString;
        /// <summary>
        /// Every procedure the constructor creates must be listed here, or Dispose leaves it in the
        /// database.
        /// </summary>
        static readonly string[] Names = { "TST_DATAACCESS_OK", "TST_DATAACCESS_FAIL", "TST_DATAACCESS_OUT", "TST_DATAACCESS_INSERT_FAIL" };

        public TestProcedures()
        {
            // Api.Row runs the DDL as a query, which yields no row, so its null result is ignored.
            // The second row echoes P_PROC_VERSION with a NULL description, and the lookup test
            // reads it back.
            Api.Row("CREATE OR REPLACE PROCEDURE TST_DATAACCESS_OK(IN P_PROC_VERSION BIGINT, OUT P_RESULT BIGINT, OUT P_RESULT_MSG VARCHAR(255)) " +
                "BEGIN SET P_RESULT = 0, P_RESULT_MSG = NULL; SELECT 1 AS ID, 'one' AS DESCR UNION ALL SELECT P_PROC_VERSION, NULL; END");
            // Returns a row even though P_RESULT is non-zero, so the test shows that the result
            // code wins over the rows.
            Api.Row("CREATE OR REPLACE PROCEDURE TST_DATAACCESS_FAIL(IN P_PROC_VERSION BIGINT, OUT P_RESULT BIGINT, OUT P_RESULT_MSG VARCHAR(255)) " +
                "BEGIN SET P_RESULT = 20001, P_RESULT_MSG = 'refused'; SELECT 1 AS ID, 'one' AS DESCR; END");
            // Three outputs for GetParameterValue: a DECIMAL, a number held as text, and a NULL.
            Api.Row("CREATE OR REPLACE PROCEDURE TST_DATAACCESS_OUT(OUT P_DEC DECIMAL(38,0), OUT P_TEXT VARCHAR(10), OUT P_NULL BIGINT) " +
                "BEGIN SET P_DEC = 42, P_TEXT = '17', P_NULL = NULL; END");
            Api.Row("CREATE TABLE IF NOT EXISTS TST_DATAACCESS_ROWS (ID VARCHAR(40))");
            // Inserts before signalling, so counting rows afterwards shows how many times the
            // procedure ran.
            Api.Row("CREATE OR REPLACE PROCEDURE TST_DATAACCESS_INSERT_FAIL(IN P_ID VARCHAR(40)) " +
                "BEGIN INSERT INTO TST_DATAACCESS_ROWS VALUES (P_ID); SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'refused'; END");
        }

        public void Dispose()
        {
            foreach (string name in Names) Api.Row("DROP PROCEDURE IF EXISTS " + name);
            Api.Row("DROP TABLE IF EXISTS TST_DATAACCESS_ROWS");
        }
    }

    public class StoredProcedureTests : IClassFixture<TestProcedures>
    {
        /// <summary>SideInformationRepository's shared lookup reader, called with a test procedure.</summary>
        static IDictionary<int, string> Lookup(string procedure)
        {
            // GetFromDataReader is private and static, so it is reached by reflection; the
            // arguments are the procedure name, the key column and the value column.
            MethodInfo method = typeof(SideInformationRepository).GetMethod("GetFromDataReader", BindingFlags.NonPublic | BindingFlags.Static);
            try { return (IDictionary<int, string>)method.Invoke(null, new object[] { procedure, "ID", "DESCR" }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void Repository_reads_rows_when_P_RESULT_is_zero()
        {
            IDictionary<int, string> data = Lookup("TST_DATAACCESS_OK");
            Assert.Equal("one", data[1]);
            Assert.Equal("", data[17001]); // default procedure version; NULL description
        }

        [Fact]
        public void Repository_throws_DataAccessException_when_P_RESULT_is_not_zero()
        {
            var e = Assert.Throws<DataAccessException>(() => Lookup("TST_DATAACCESS_FAIL"));
            // 20001 and refused are the P_RESULT and P_RESULT_MSG values that TST_DATAACCESS_FAIL
            // sets.
            Assert.Equal(20001, e.ErrorCode);
            Assert.Equal("refused", e.Message);
        }

        [Fact]
        public void Refused_insert_surfaces_as_DataAccessException_without_a_logger()
        {
            var transaction = new Transaction { SaleTransactionId = null, UserId = 1, SaleClientId = 1 };
            var e = Assert.Throws<DataAccessException>(() => new PaymentRepository().RegisterTransaction(transaction));
            Assert.True(e.ErrorCode > 0);
            // Id staying 0 shows that the failed insert assigned no identifier to the entity.
            Assert.Equal(0L, transaction.Id);
        }

        [Fact]
        public void GetParameterValue_converts_through_text_and_gives_default_for_null()
        {
            using (var cmd = new BaseCommand(TestProcedures.Payments, "TST_DATAACCESS_OUT", CommandType.StoredProcedure))
            {
                cmd.AddOutputParameter("P_DEC", Oracle.ManagedDataAccess.Client.OracleDbType.Decimal);
                cmd.AddOutputParameter("P_TEXT", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 10);
                cmd.AddOutputParameter("P_NULL", Oracle.ManagedDataAccess.Client.OracleDbType.Int64);
                cmd.ExecuteNonQuery();
                // The DECIMAL 42 and the text 17 both convert to the requested integer types.
                Assert.Equal(42L, cmd.GetParameterValue<long>("P_DEC"));
                Assert.Equal(17, cmd.GetParameterValue<int>("P_TEXT"));
                // A NULL output gives the requested type's default: 0 for long and null for
                // string.
                Assert.Equal(0L, cmd.GetParameterValue<long>("P_NULL"));
                Assert.Null(cmd.GetParameterValue<string>("P_NULL"));
            }
        }

        [Fact]
        public void GetParameterValue_gives_default_for_the_providers_null_number()
        {
            using (var cmd = new BaseCommand(TestProcedures.Payments, "TST_DATAACCESS_OUT", CommandType.StoredProcedure))
            {
                // Nothing is executed; the value is OracleDecimal.Null, whose text is null, and
                // GetParameterValue must still give decimal's default for it.
                cmd.AddInputOutputParameter("P_COUNT", OracleDbType.Int64, OracleDecimal.Null);
                Assert.Equal(0m, cmd.GetParameterValue<decimal>("P_COUNT"));
            }
        }

        [Fact]
        public void Connection_failures_surface_their_own_error()
        {
            // Same server and user with a wrong password, so opening fails with the provider's
            // OracleException.
            string wrongPassword = new MySqlConnectionStringBuilder(TestProcedures.Payments) { Password = "wrong" }.ConnectionString;
            using (var cmd = new BaseCommand(wrongPassword, "SELECT 1", CommandType.Text))
                Assert.Throws<OracleException>(() => cmd.ExecuteReader());
            // An unknown connection-string keyword must surface as ArgumentException itself, since
            // Assert.Throws matches the exact type, not an OracleException.
            using (var cmd = new BaseCommand("Server=127.0.0.1;Foo=1", "SELECT 1", CommandType.Text))
                Assert.Throws<ArgumentException>(() => cmd.ExecuteReader());
        }

        [Fact]
        public void A_failing_procedure_runs_once_and_its_error_surfaces()
        {
            string id = Guid.NewGuid().ToString();
            using (var cmd = new BaseCommand(TestProcedures.Payments, "TST_DATAACCESS_INSERT_FAIL", CommandType.StoredProcedure))
            {
                cmd.AddInputParameter("P_ID", OracleDbType.Varchar2, id);
                // The message from the procedure's SIGNAL becomes the exception message.
                Assert.Equal("refused", Assert.Throws<OracleException>(() => cmd.ExecuteNonQuery()).Message);
            }
            // A count of one shows that the procedure ran a single time and that its insert was
            // kept despite the error.
            Assert.Equal(1L, Convert.ToInt64(Api.Scalar("SELECT COUNT(*) FROM TST_DATAACCESS_ROWS WHERE ID = @p0", id)));
        }

        [Fact]
        public void Disposing_a_command_that_joined_a_transaction_leaves_it_to_its_owner()
        {
            string id = Guid.NewGuid().ToString();
            using (var owner = new BaseCommand(TestProcedures.Payments, "SELECT 1", CommandType.Text))
            {
                owner.BeginTransaction();
                // Joins the owner's transaction and uses the Oracle-style :P_ID placeholder.
                using (var joined = new BaseCommand(owner.Transaction, "INSERT INTO TST_DATAACCESS_ROWS VALUES (:P_ID)", CommandType.Text))
                {
                    joined.AddInputParameter("P_ID", OracleDbType.Varchar2, id);
                    joined.ExecuteNonQuery();
                }
                // Commit runs after joined has been disposed; finding the row afterwards shows
                // that disposing joined neither ended nor rolled back the owner's transaction.
                owner.Commit();
            }
            Assert.Equal(id, Api.Scalar("SELECT ID FROM TST_DATAACCESS_ROWS WHERE ID = @p0", id));
        }
    }
}
