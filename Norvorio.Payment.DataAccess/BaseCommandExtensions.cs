/*
 * Extension methods that execute a BaseCommand into mapped lists and add typed Oracle parameters
 * to its command. GetData runs the reader and hands it to AutoMap.Map; the paged overload first
 * adds paging parameters and afterwards reads the total count from an output parameter. Each
 * Add*Parameter method creates the parameter from the command and sets its direction, plus its
 * value for input kinds. All of them share CreateParameter for type, name, size and appending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Norvorio.Payment.DataAccess
{
    public static class BaseCommandExtensions
    {
        public static List<T> GetData<T>(this BaseCommand pBaseCommand) where T : class, new()
        {
            // Disposing the reader after mapping also closes the connection when the command has
            // no transaction, since ExecuteReader then uses CommandBehavior.CloseConnection.
            using (var reader = pBaseCommand.ExecuteReader())
            {
                return AutoMap.Map<T>(reader);
            }
        }

        public static void CreateAutomaticParameters<T>(this BaseCommand pBaseCommand, T pObject, QueryType pQuery)
            where T : class, new()
        {
            AutoMap.CreateParameters(pObject, pBaseCommand, pQuery);
        }

        public static List<T> GetData<T>(this BaseCommand pBaseCommand, out ulong pRecordCount, Int32? pPage, Int32? pPageSize) where T : class, new()
        {

            // Paging parameters are added only when both page and page size are given; if either
            // is null, the command runs unpaged.
            if (pPage.HasValue && pPageSize.HasValue)
            {
                pBaseCommand.AddInputParameter("P_PAGE_NUMBER", OracleDbType.Int32, pPage.Value);
                pBaseCommand.AddInputParameter("P_PAGE_SIZE", OracleDbType.Int32, pPageSize.Value);
                pBaseCommand.AddOutputParameter("P_COUNT", OracleDbType.Int64);
                pBaseCommand.AddOutputParameter("P_PAGE_COUNT", OracleDbType.Int64);
            }

            List<T> result = GetData<T>(pBaseCommand);

            if (pPage.HasValue && pPageSize.HasValue)
            {
                // Read after GetData has disposed the reader; a DBNull or provider-null count
                // becomes 0. For example, page 2 of size 20 with P_COUNT 45 returns that page's
                // rows but a record count of 45.
                pRecordCount = (ulong)pBaseCommand.GetParameterValue<decimal>("P_COUNT");
            }
            else
            {
                // Unpaged, the count is the number of rows mapped.
                pRecordCount = (ulong)result.Count;
            }

            return result;
        }

        public static void AddInputParameter(this BaseCommand pBaseCommand, String pParameterName, OracleDbType pOracleType, object pValue, Int32? pSize = null)
        {
            OracleParameter parameter = pBaseCommand.Command.CreateParameter();
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = pValue;
            CreateParameter(pBaseCommand.Command, parameter, pParameterName, pOracleType, pSize);
        }

        public static void AddOutputParameter(this BaseCommand pBaseCommand, String pParameterName, OracleDbType pOracleType, Int32? pSize = null)
        {
            OracleParameter parameter = pBaseCommand.Command.CreateParameter();
            parameter.Direction = ParameterDirection.Output;
            CreateParameter(pBaseCommand.Command, parameter, pParameterName, pOracleType, pSize);
        }

        public static void AddInputOutputParameter(this BaseCommand pBaseCommand, String pParameterName, OracleDbType pOracleType, object pValue, Int32? pSize = null)
        {
            OracleParameter parameter = pBaseCommand.Command.CreateParameter();
            parameter.Direction = ParameterDirection.InputOutput;
            parameter.Value = pValue;
            CreateParameter(pBaseCommand.Command, parameter, pParameterName, pOracleType, pSize);
        }

        public static void AddReturnParameter(this BaseCommand pBaseCommand, String pParameterName, OracleDbType pOracleType, Int32? pSize = null)
        {
            OracleParameter parameter = pBaseCommand.Command.CreateParameter();
            parameter.Direction = ParameterDirection.ReturnValue;
            CreateParameter(pBaseCommand.Command, parameter, pParameterName, pOracleType, pSize);
        }

        public static object GetParameterValue(this BaseCommand pBaseCommand, string pParameterName)
        {
            // Returns the provider's raw value, which for an output parameter may be an Oracle
            // type such as OracleDecimal rather than a .NET type.
            return pBaseCommand.Command.Parameters[pParameterName].Value;
        }

        public static T GetParameterValue<T>(this BaseCommand pBaseCommand, string pParameterName)
        {
            // Converts through the string form, so an Oracle numeric type such as OracleDecimal
            // can be turned into any IConvertible type. DBNull and a provider null such as
            // OracleDecimal.Null give default(T).
            return pBaseCommand.Command.Parameters[pParameterName].Value == DBNull.Value || (pBaseCommand.Command.Parameters[pParameterName].Value as INullable)?.IsNull == true ? default(T) : (T)Convert.ChangeType(pBaseCommand.Command.Parameters[pParameterName].Value.ToString(), typeof(T));
        }

        /// <summary>
        /// Size is set only when given, so variable-length outputs such as a Varchar2 get the room
        /// they need. The parameter is appended, so call order sets its position.
        /// </summary>
        private static void CreateParameter(OracleCommand pCommand, OracleParameter pParameter, string pParameterName, OracleDbType pOracleType, int? pSize = null)
        {
            pParameter.OracleDbType = pOracleType;
            pParameter.ParameterName = pParameterName;
            if (pSize != null)
            {
                pParameter.Size = pSize.Value;
            }
            pCommand.Parameters.Add(pParameter);
        }
    }
}
