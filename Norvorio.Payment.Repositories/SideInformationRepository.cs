using System;
using System.Data;
using System.Collections.Generic;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories.Interfaces;
using Oracle.ManagedDataAccess.Client;
using System.Configuration;

namespace Norvorio.Payment.Repositories
{
    /// <summary>
    /// Responsável pelo acesso as informações lookup da transação!
    /// </summary>
    public class SideInformationRepository : ISideInformationRepository
    {

        #region Order Status

        /// <summary>
        /// Obtém as informações de status dos pedidos da plataforma de pagamento!
        /// </summary>
        public IDictionary<int, string> GetOrderStatus()
        {
            // All three lookups share one reader loop and differ only in procedure and column
            // names.
            return GetFromDataReader("PRC_ORDERSTATUS_GET", "ORDERSTATUSID", "LOCALDESCRIPTION");
        }

        #endregion

        #region Operation Types

        /// <summary>
        /// Obtém as informações de tipos de operações no processo de pagamento!
        /// </summary>
        public IDictionary<int, string> GetOperationTypes()
        {
            return GetFromDataReader("PRC_TRANSACTIONOPERATIONS_GET", "OPERATIONID", "LOCALDESCRIPTION");
        }

        #endregion

        #region Transaction Statuses

        /// <summary>
        /// Obtém as informações de status das transações no processo de pagamento!
        /// </summary>
        public IDictionary<int, string> GetTransactionStatus()
        {
            return GetFromDataReader("PRC_TRANSACTIONSTATUS_GET", "TRANSACTIONSTATUSID", "LOCALDESCRIPTION");
        }

        #endregion

        #region Get From Data Reader

        /// <summary>
        /// Preenche um dicionário de chave valor a partir da consulta a uma procedure!
        /// </summary>
        /// <param name="procedureName">Nome da procedure!</param>
        /// <param name="idColumnName">Nome da coluna Id!</param>
        /// <param name="descColumnName">Nome da coluna Descrição</param>
        /// <returns>Dicionário contendo todos os elementos inseridos na coluna de identificação e descrição da procedure!</returns>
        private static IDictionary<int, string> GetFromDataReader(string procedureName, string idColumnName, string descColumnName)
        {
            // Every call opens its own command; nothing is cached between calls.
            using (var baseCommand = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, procedureName,
                                                     CommandType.StoredProcedure))
            {

                // Insere os parâmetros relacionados a versão!
                baseCommand.AddVersionParameters();

                // Insere os parâmetros padrões de uma stored procedure!
                baseCommand.AddDefaultParameters();

                baseCommand.AddOutputParameter("P_CURSOR", OracleDbType.RefCursor);

                // The reader draws its rows from the P_CURSOR output declared just above.
                var reader = baseCommand.ExecuteReader();
                var data = new Dictionary<int, string>();

                while (reader.Read())
                {
                    // Convert.ToInt32 throws on a DBNull id and on a numeric value outside the
                    // Int32 range.
                    var id = Convert.ToInt32(reader[idColumnName]);
                    // A null description becomes an empty string through DBNull.ToString.
                    var desc = reader[descColumnName].ToString();

                    // Dictionary.Add throws on a repeated id, so the procedure must return each id
                    // only once.
                    data.Add(id, desc);
                    
                }

                // The reader is closed before the output parameters are read, because the Oracle
                // provider fills them only when the call completes.
                reader.Close();
                reader.Dispose();

                var errorCode = baseCommand.GetParameterValue<int>("P_RESULT");
                var errorMessage = baseCommand.GetParameterValue<string>("P_RESULT_MSG");

                // A failing procedure discards the rows already read and throws.
                if (errorCode != 0)
                {
                    throw new DataAccessException(errorCode, errorMessage);
                }

                return data;

            }
        }

        #endregion
    }
}
