using System;
using System.Linq;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Repositories.Entities;
using Oracle.ManagedDataAccess.Client;
using System.Configuration;
using System.Data;

namespace Norvorio.Payment.Repositories
{
    /// <summary>
    /// Responsável pelo acesso as configurações de um vendedor do produto!
    /// </summary>
    public class SaleConfigurationRepository : ISaleConfigurationRepository
    {

        #region Recupera registro único de cliente SalesConfiguration por ClientKey

        /// <summary>
        /// Recupera registro único de cliente SalesConfiguration por chave
        /// </summary>
        /// <param name="saleClientId">Identificador único da configuração do cliente!</param>
        public SalesConfiguration GetConfiguration(string saleClientId)
        {

            SalesConfiguration salesConfiguration;

            // Same connection setup as the other repositories; the PAYMENTSDB entry is required.
            using (var db = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_CONFIGURATIONS_GET",
                                         CommandType.StoredProcedure))
            {
                // Insere os parâmetros relacionados a versão!
                db.AddVersionParameters();

                // Insere os parâmetros padrões de uma stored procedure!
                db.AddDefaultParameters();

                // The key is passed as text up to 128 characters, although the parameter name
                // speaks of an id.
                db.AddInputParameter("P_CLIENTID", OracleDbType.Varchar2, saleClientId, 128);
                db.AddOutputParameter("P_CURSOR", OracleDbType.RefCursor);

                // Returns null when no configuration matches; more than one matching row makes
                // SingleOrDefault throw.
                salesConfiguration = db.GetData<SalesConfiguration>().SingleOrDefault();
                // The error code is checked after reading, so a failing procedure still throws
                // even if a row was read.
                int errorCode = db.GetParameterValue<int>("P_RESULT");

                if (errorCode != 0)
                {
                    throw new DataAccessException(errorCode, db.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }

            return salesConfiguration;
        }

        #endregion

        #region Valida se um client é válido por login e senha

        /// <summary>
        /// Valida se um cliente é válido a partir do login e da senha
        /// </summary>
        /// <param name="userName">Login do cliente!</param>
        /// <param name="password">Senha do cliente!</param>
        public bool IsValidSaleClient(string userName, string password)
        {
            // Credentials are checked inside the database procedure; this method only reports its
            // verdict.
            using (var db = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_CONFIGURATIONS_AUTH",
                                         CommandType.StoredProcedure))
            {
                // Insere os parâmetros relacionados a versão!
                db.AddVersionParameters();

                // Insere os parâmetros padrões de uma stored procedure!
                db.AddDefaultParameters();

                db.AddInputParameter("P_USERNAME", OracleDbType.Varchar2, userName, 128);
                db.AddInputParameter("P_PASSWORD", OracleDbType.Varchar2, password, 128);
                // P_ISVALID is an integer flag set by the procedure.
                db.AddOutputParameter("P_ISVALID", OracleDbType.Int32, 38);

                // No cursor is opened here, so a plain non-query execution is enough to fill the
                // output parameters.
                db.ExecuteNonQuery();

                var errorCode = db.GetParameterValue<int>("P_RESULT");

                // A procedure error throws instead of returning false, so callers can tell a
                // failed check from a rejected login.
                if (errorCode != 0)
                {
                    throw new DataAccessException(errorCode, db.GetParameterValue("P_RESULT_MSG").ToString());
                }

                var isValid = db.GetParameterValue<int>("P_ISVALID");

                // Only the value 1 counts as valid; zero or any other number means the credentials
                // were rejected.
                return (isValid == 1);
            }
        }

        #endregion
    }
}
