using Oracle.ManagedDataAccess.Client;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories.Interfaces;
using System;
using System.Configuration;
using System.Data;

namespace Norvorio.Payment.Repositories
{
    public class ClientValidationRepository : IClientValidationRepository
    {
        /// <summary>
        /// Gets the value from the Validation of the specific Client
        /// </summary>
        /// <param name="saleClientKey">The client Key to be validated</param>
        /// <param name="fieldValidationName">The ValidationName to be Checked</param>
        public bool ShouldValidate(string saleClientKey, string fieldValidationName)
        {
            //Create the command for the procedure associating all the properties of the class to be called
            using (var cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString,
                "PRC_CLIENTVALIDATION_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(19001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_SALECLIENTKEY", OracleDbType.Varchar2, saleClientKey, 128);
                cmd.AddInputParameter("P_VALIDATIONNAME", OracleDbType.Varchar2, fieldValidationName, 100);

                // The output flag is read as an integer; only the value zero counts as "not
                // ignored".
                cmd.AddOutputParameter("P_IGOREEVAL", OracleDbType.Int32, 38);
                cmd.ExecuteNonQuery();

                // The flag is read before P_RESULT is checked but only returned after a zero
                // result, so a failing call never yields a decision.
                var ignoreEval = cmd.GetParameterValue<int>("P_IGOREEVAL");
                 
                var result = cmd.GetParameterValue<int>("P_RESULT");

                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }

                // Returns true when the procedure reports zero, meaning the check applies to this
                // client and field; any other value means the check is skipped.
                return ignoreEval == 0;
            }
        }

    }
}
