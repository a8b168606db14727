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
    /// Responsável pelo acesso as informações de um vendedor do produto!
    /// </summary>
    public class SaleClientRepository : ISaleClientRepository
        {

        #region Pesquisas

        /// <summary>
        /// Obtém as informações de um vendedor do produto!
        /// </summary>
        /// <param name="salesClientId">Identificador único do vendedor!</param>
        public SaleClient Get(long salesClientId)
        {

            SaleClient saleClient;

            // The connection string named PAYMENTSDB must exist in the application configuration,
            // or the indexer returns null and this line throws before any call is made.
            using (var db = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_SALECLIENTS_GET",
                                         CommandType.StoredProcedure))
            {
                // Insere os parâmetros relacionados a versão!
                db.AddVersionParameters();

                // Insere os parâmetros padrões de uma stored procedure!
                db.AddDefaultParameters();

                db.AddOutputParameter("P_CURSOR", OracleDbType.RefCursor);
                db.AddInputParameter("P_SALECLIENTID", OracleDbType.Long, salesClientId);

                // SingleOrDefault yields null when the cursor is empty and throws if the procedure
                // returns more than one row for this id.
                saleClient = db.GetData<SaleClient>().SingleOrDefault();
                // P_RESULT is read only after the cursor has been consumed, because output
                // parameters of the procedure are filled when the call completes.
                int errorCode = db.GetParameterValue<int>("P_RESULT");

                // Any non-zero result code from the procedure becomes a DataAccessException
                // carrying the procedure's own message.
                if (errorCode != 0)
                {
                    throw new DataAccessException(errorCode, db.GetParameterValue("P_RESULT_MSG").ToString());
                }

            }

            // May be null when no seller matches the given id.
            return saleClient;
        }

        #endregion

    }
}
