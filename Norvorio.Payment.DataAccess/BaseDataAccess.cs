/*
 * Adds the standard stored-procedure parameters: outputs P_RESULT and P_RESULT_MSG (Varchar2 sized
 * 255), and input P_PROC_VERSION, which takes a default when the caller passes none.
 */
using System;

namespace Norvorio.Payment.DataAccess
{
    public static class BaseDataAccess
    {
        public static void AddDefaultParameters(this BaseCommand pCommand)
        {
            pCommand.AddOutputParameter("P_RESULT", Oracle.ManagedDataAccess.Client.OracleDbType.Int64);
            pCommand.AddOutputParameter("P_RESULT_MSG", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 255);
        }

        public static void AddVersionParameters(this BaseCommand pCommand, int pProcedureVersionNumber = 17001)
        {
            pCommand.AddInputParameter("P_PROC_VERSION", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pProcedureVersionNumber);
        }
    }
}
