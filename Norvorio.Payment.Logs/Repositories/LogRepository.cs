/*
 * Writes and reads log rows through Oracle stored procedures on the connection string named
 * LOGSDB, and each call opens its own BaseCommand inside a using block. RegisterLog maps a Log's
 * fields to input parameters and runs PRC_LOGS_ADD. Get sends optional filters to PRC_LOGS_GET and
 * maps the returned cursor into Log objects. Both read P_RESULT after execution and turn a nonzero
 * status into a DataAccessException carrying the P_RESULT_MSG text.
 */
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.DataAccess;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Norvorio.Payment.Logs.Repositories
{
    public class LogRepository : ILogRepository
    {
        public void RegisterLog(Log log)
        {
            // Every exception is caught and dropped, including the DataAccessException raised
            // below for a nonzero status, so a failed write never reaches the caller.
            try
            {
                using (var command = new BaseCommand(ConfigurationManager.ConnectionStrings["LOGSDB"].ConnectionString, "PRC_LOGS_ADD", CommandType.StoredProcedure))
                {
                    command.AddVersionParameters(17001);
                    command.AddDefaultParameters();
                    // A null ContextId is passed as DBNull. The cast to object is needed because
                    // both operands of ?? must share a type.
                    command.AddInputParameter("P_CONTEXTID", OracleDbType.Varchar2, log.ContextId ?? (object)DBNull.Value, 128);
                    command.AddInputParameter("P_MESSAGE", OracleDbType.Varchar2, log.InformativeMessage, 400);
                    command.AddInputParameter("P_DETAILS", OracleDbType.Clob, log.Details);
                    // Enums are sent as their integer values. A log made with a factory's default
                    // layer, Layers.Unknow, sends 21, and a failure log sends category 4.
                    command.AddInputParameter("P_LAYERID", OracleDbType.Int64, (int)log.Layer, 38);
                    command.AddInputParameter("P_CATEGORYID", OracleDbType.Int64, (int)log.Category, 38);
                    command.AddOutputParameter("P_LOGID", OracleDbType.Int64, 38);
                    command.ExecuteNonQuery();

                    // A status of zero means success. Any other value becomes a
                    // DataAccessException carrying the procedure's P_RESULT_MSG text.
                    int resultStatus = command.GetParameterValue<int>("P_RESULT");

                    if (resultStatus != 0)
                    {
                        throw new DataAccessException(resultStatus, command.GetParameterValue("P_RESULT_MSG").ToString());
                    }
                }
            }
            catch (DataAccessException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Calls PRC_LOGS_GET. A null date or context id is sent as DBNull. Any failure is thrown
        /// to the caller.
        /// </summary>
        public IEnumerable<Log> Get(DateTime? startDate, DateTime? endDate, string contextId = null)
        {
            IList<Log> result = new List<Log>();
            try
            {
                using (var command = new BaseCommand(ConfigurationManager.ConnectionStrings["LOGSDB"].ConnectionString, "PRC_LOGS_GET", CommandType.StoredProcedure))
                {
                    command.AddDefaultParameters();
                    command.AddInputParameter("P_STARTDATE", OracleDbType.Date, (object)startDate ?? DBNull.Value);
                    command.AddInputParameter("P_ENDDATE", OracleDbType.Date, (object)endDate ?? DBNull.Value);
                    command.AddInputParameter("P_CONTEXTID", OracleDbType.Varchar2, contextId ?? (object)DBNull.Value, 128);

                    command.AddOutputParameter("P_CURSOR", OracleDbType.RefCursor);
                    // Rows are read before the status is checked; on a nonzero P_RESULT they are
                    // discarded by the throw.
                    result = command.GetData<Log>();

                    int resultStatus = command.GetParameterValue<int>("P_RESULT");

                    if (resultStatus != 0)
                    {
                        throw new DataAccessException(resultStatus, command.GetParameterValue("P_RESULT_MSG").ToString());
                    }
                }
            }
            catch (DataAccessException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            return result;
        }
    }
}
