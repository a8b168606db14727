/*
 * Checks how BaseCommand turns query rows into model objects on the PAYMENTSDB database. Each test
 * runs a literal SELECT whose aliases stand for columns, maps the single row with GetData and
 * asserts the model's properties. A column maps only when its name matches exactly, and numeric
 * and text values are converted to the property types. A NULL or absent column leaves the
 * property's default. A model carrying both AutoMapField and AutoQueryField can be read from rows
 * and then turned into command parameters with CreateAutomaticParameters.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories.Entities;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace Norvorio.Payment.Tests.DataAccess
{
    public class AutoMapTests
    {
        static readonly string Payments = ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString;

        /// <summary>
        /// Runs a SELECT with no table and maps its row; Single makes the test fail if the mapping
        /// yields zero rows or several.
        /// </summary>
        static Transaction MapOne(string select)
        {
            using (var cmd = new BaseCommand(Payments, select, CommandType.Text))
                return cmd.GetData<Transaction>().Single();
        }

        [Fact]
        public void Rows_map_by_exact_column_name_and_convert_numbers()
        {
            // The lower-case alias checks that a column whose name differs only in case is not
            // mapped, so CardIdInstantBuy stays null; the DECIMAL and SIGNED casts check
            // conversion to the model's long and int properties, and 1 must become true.
            var t = MapOne("SELECT CAST(7 AS DECIMAL(38,0)) AS TRANSACTIONID, CAST(1234 AS DECIMAL(38,0)) AS AMMOUNTINCENTS, " +
                "CAST(55 AS SIGNED) AS AUTHAMMOUNTINCENTS, 1 AS SUCCESS, 'A' AS STATUS, 'tx-1' AS SALETRANSACTIONID, " +
                "'lower' AS cardidinstantbuy, TIMESTAMP('2024-05-06 07:08:09') AS REGDATE");
            Assert.Equal(7L, t.Id);
            Assert.Equal(1234, t.AmmountInCents);
            Assert.Equal(55, t.AuthorizedAmmountInCents);
            Assert.True(t.Success);
            Assert.Equal('A', t.Status);
            Assert.Equal("tx-1", t.SaleTransactionId);
            Assert.Null(t.CardIdInstantBuy);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), t.RegistrationDate);
        }

        [Fact]
        public void Null_and_missing_columns_leave_the_default()
        {
            // No TRANSACTIONID column is selected, so Id must keep 0, and NULL in a non-nullable
            // int leaves 0 as well.
            var t = MapOne("SELECT NULL AS AUTHAMMOUNTINCENTS, NULL AS AMMOUNTINCENTS, NULL AS CAPTUREDDATE, NULL AS SALETRANSACTIONID, 3 AS OPERATIONID");
            Assert.Null(t.AuthorizedAmmountInCents);
            Assert.Equal(0, t.AmmountInCents);
            Assert.Null(t.CapturedDate);
            Assert.Null(t.SaleTransactionId);
            Assert.Equal(3, t.OperationId);
            Assert.Equal(0L, t.Id);
        }

        public class MappedAndQueried
        {
            [AutoMapField(FieldName = "ID")]
            [AutoQueryField(FieldName = "ID", Query = QueryType.Insert, FieldType = OracleDbType.Int64, Direction = ParameterDirection.Input)]
            public long Id { get; set; }
        }

        [Fact]
        public void A_model_read_from_rows_also_fills_parameters()
        {
            using (var cmd = new BaseCommand(Payments, "SELECT 7 AS ID", CommandType.Text))
            {
                Assert.Equal(7L, cmd.GetData<MappedAndQueried>().Single().Id);
                cmd.CreateAutomaticParameters(new MappedAndQueried { Id = 8 }, QueryType.Insert);
                // The parameter is found under the AutoQueryField name with a P_ prefix, and it
                // carries the new object's value 8, not the 7 read earlier.
                Assert.Equal(8L, cmd.GetParameterValue<long>("P_ID"));
            }
        }
    }
}
