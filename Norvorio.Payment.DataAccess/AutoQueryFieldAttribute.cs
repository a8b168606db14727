/*
 * Describes how a property becomes a parameter: the query kinds it joins, its name without the P_
 * prefix, its Oracle type, direction, optional size and multiplier (0 means none).
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Norvorio.Payment.DataAccess
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AutoQueryFieldAttribute : Attribute
    {
        public QueryType Query { get; set; }
        public string FieldName { get; set; }
        public OracleDbType FieldType { get; set; }
        public ParameterDirection Direction { get; set; }
        public Int32? Size { get; set; }
        public int MultiplyBy { get; set; } = 0;
    }
}
