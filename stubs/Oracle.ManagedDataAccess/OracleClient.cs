// Stand-in for ODP.NET (Oracle.ManagedDataAccess.Client): only the members this service calls,
// handed on to MySqlConnector and MariaDB, which replaces the Oracle server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Varchar2, Int64, Int32, Int16, Long, RefCursor, Date, Char, Decimal, Clob }

    public class OracleException : Exception
    {
        public OracleException(string message, Exception inner) : base(message, inner) { }
    }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public OracleConnection(string connectionString) { Inner = new MySqlConnection(connectionString); }

        public ConnectionState State => Inner.State;

        public void Open()
        {
            try { Inner.Open(); }
            catch (MySqlException e) { throw new OracleException(e.Message, e); }
        }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }

        public OracleTransaction BeginTransaction() { return new OracleTransaction(this, Inner.BeginTransaction()); }
    }

    public class OracleTransaction : IDisposable
    {
        internal readonly MySqlTransaction Inner;

        internal OracleTransaction(OracleConnection connection, MySqlTransaction inner) { Connection = connection; Inner = inner; }

        /// <summary>Null once the transaction has been committed or rolled back.</summary>
        public OracleConnection Connection { get; private set; }

        public void Commit() { Inner.Commit(); Connection = null; }

        public void Rollback() { Inner.Rollback(); Connection = null; }

        public void Dispose() { Inner.Dispose(); }
    }

    public class OracleParameter
    {
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public object Value { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public string ParameterName { get; set; }
        public int Size { get; set; }
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter this[string name] => Find(p => p.ParameterName == name);
    }

    public class OracleCommand : IDisposable
    {
        private readonly string _text;
        private readonly OracleConnection _connection;

        public OracleCommand(string commandText, OracleConnection connection) { _text = commandText; _connection = connection; }

        public CommandType CommandType { get; set; } = CommandType.Text;
        /// <summary>MySqlConnector always binds by name.</summary>
        public bool BindByName { get; set; }
        public OracleTransaction Transaction { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleParameter CreateParameter() { return new OracleParameter(); }

        public int ExecuteNonQuery()
        {
            return Run(c => c.ExecuteNonQuery());
        }

        public IDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }

        /// <summary>
        /// The rows are buffered and the reader closed, so that output parameters can be read at
        /// once; the rows are then served from the buffer.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            DataTable table = Run(c =>
            {
                using (DbDataReader r = c.ExecuteReader())
                {
                    var t = new DataTable();
                    for (int i = 0; i < r.FieldCount; i++)
                        t.Columns.Add(t.Columns.Contains(r.GetName(i)) ? r.GetName(i) + i : r.GetName(i), r.GetFieldType(i));
                    var values = new object[r.FieldCount];
                    while (r.Read()) { r.GetValues(values); t.Rows.Add(values); }
                    return t;
                }
            });
            if (behavior.HasFlag(CommandBehavior.CloseConnection)) _connection.Close();
            return table.CreateDataReader();
        }

        public void Dispose() { }

        private T Run<T>(Func<MySqlCommand, T> execute)
        {
            // Oracle placeholders ":NAME" become "@NAME"; a RefCursor is not sent, since the
            // procedure returns those rows as its result set.
            string text = CommandType == CommandType.Text ? Regex.Replace(_text, @"(?<!\w):(?=[A-Za-z_])", "@") : _text;
            using (var command = new MySqlCommand(text, _connection.Inner, Transaction?.Inner) { CommandType = CommandType })
            {
                var sent = new List<KeyValuePair<OracleParameter, MySqlParameter>>();
                foreach (OracleParameter p in Parameters)
                {
                    if (p.OracleDbType == OracleDbType.RefCursor) continue;
                    // The OracleDbType and Size are not passed on, so MySqlConnector infers each
                    // parameter's type from its value, unlike ODP.NET, which binds with the
                    // declared type and size.
                    var mp = new MySqlParameter(p.ParameterName, p.Value is char ? p.Value.ToString() : p.Value ?? DBNull.Value) { Direction = p.Direction };
                    command.Parameters.Add(mp);
                    sent.Add(new KeyValuePair<OracleParameter, MySqlParameter>(p, mp));
                }
                T result;
                try { result = execute(command); }
                catch (MySqlException e) { throw new OracleException(e.Message, e); }
                foreach (var pair in sent)
                    if (pair.Key.Direction != ParameterDirection.Input) pair.Key.Value = pair.Value.Value ?? DBNull.Value;
                return result;
            }
        }
    }
}

namespace Oracle.ManagedDataAccess.Types
{
    public interface INullable
    {
        bool IsNull { get; }
    }

    /// <summary>ODP.NET's number type: the real provider hands a NULL numeric output parameter back as OracleDecimal.Null, whose text is "null".</summary>
    public struct OracleDecimal : INullable
    {
        public static readonly OracleDecimal Null = new OracleDecimal();

        private readonly decimal? _value;

        public OracleDecimal(decimal value) { _value = value; }

        public bool IsNull => !_value.HasValue;

        public override string ToString() { return IsNull ? "null" : _value.Value.ToString(); }
    }
}
