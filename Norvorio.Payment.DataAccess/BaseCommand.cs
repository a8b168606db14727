/*
 * Wraps an Oracle command together with its connection and optional transaction. It opens the
 * connection on demand and closes it after execution unless a transaction, or the caller, keeps it
 * open. A command either owns a new connection built from a connection string, or runs on the
 * connection of a caller's transaction, in which case Dispose leaves both alone. Parameters are
 * added through extension methods that reach the internal Command field.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Norvorio.Payment.DataAccess
{
    public class BaseCommand : IDisposable
    {
        private readonly OracleConnection _oracleConnection;
        /// <summary>
        /// True only for the transaction constructor; it tells Dispose not to close or dispose the
        /// connection or transaction.
        /// </summary>
        private readonly bool _sharedConnection;
        public OracleTransaction Transaction { get; private set; }

        internal OracleCommand Command;

        public BaseCommand(string pConnectionString, string pCommand, CommandType pCommandType)
        {
            _oracleConnection = new OracleConnection(pConnectionString);
            // BindByName stays at its default here, under which ODP.NET binds parameters by
            // position, so they must be added in the order the statement expects; the transaction
            // constructor binds by name instead.
            Command = new OracleCommand(pCommand, _oracleConnection)
            {
                CommandType = pCommandType
            };
        }

        public BaseCommand(OracleTransaction pTransaction, string pCommand, CommandType pCommandType)
        {
            Transaction = pTransaction;
            _oracleConnection = pTransaction.Connection;
            _sharedConnection = true;
            Command = new OracleCommand(pCommand, _oracleConnection)
            {
                Transaction = Transaction,
                CommandType = pCommandType,
                BindByName = true
            };
        }

        /// <summary>
        /// Opens the connection if it is closed and enlists the command; calling it again, or on a
        /// command built from a transaction, does nothing.
        /// </summary>
        public void BeginTransaction()
        {
            if (Transaction != null) return;
            if (_oracleConnection.State == ConnectionState.Closed)
            {
                _oracleConnection.Open();
            }

            Transaction = _oracleConnection.BeginTransaction();
            Command.Transaction = Transaction;
        }

        /// <summary>
        /// Commits, then clears Transaction so a later BeginTransaction can start a new one, and
        /// closes the connection; it does nothing when no transaction is active.
        /// </summary>
        public void Commit()
        {
            if (Transaction == null) return;
            Transaction.Commit();
            Transaction.Dispose();
            Transaction = null;
            _oracleConnection.Close();
        }

        /// <summary>
        /// Same sequence as Commit, but rolls back.
        /// </summary>
        public void Rollback()
        {
            if (Transaction == null) return;
            Transaction.Rollback();
            Transaction.Dispose();
            Transaction = null;
            _oracleConnection.Close();
        }

        /// <summary>
        /// An uncommitted transaction is rolled back on dispose. Transaction.Connection is checked
        /// first because it becomes null once the transaction has completed. A command built from
        /// a caller's transaction leaves that transaction and its connection to the caller.
        /// </summary>
        public void Dispose()
        {
            Command?.Dispose();
            if (_sharedConnection) return;
            if (Transaction != null)
            {
                if (Transaction.Connection != null) Transaction.Rollback();
                Transaction.Dispose();
            }

            if (_oracleConnection == null) return;
            _oracleConnection.Close();
            _oracleConnection.Dispose();
        }

        public IDataReader ExecuteReader()
        {
            if (_oracleConnection.State == ConnectionState.Closed)
            {
                try
                {
                    _oracleConnection.Open();
                }
                catch (OracleException oracleException)
                {
                    Console.WriteLine("Oracle Exception Message");
                    Console.WriteLine("Exception Message: " + oracleException.Message);
                    Console.WriteLine("Exception Source: " + oracleException.Source);
                    throw;
                }
                catch (Exception e)
                {
                    if (e.InnerException?.Message == string.Empty)
                    {
                    }
                    throw;
                }
            }
            // Without a transaction, the reader closes the connection when it is closed, so
            // disposing the reader releases it. Inside a transaction, the connection stays open
            // for the later Commit or Rollback.
            return Transaction == null ? Command.ExecuteReader(CommandBehavior.CloseConnection) : Command.ExecuteReader();
        }

        public int ExecuteNonQuery()
        {
            return ExecuteNonQuery(false);
        }

        /// <summary>
        /// The finally block closes the connection even when execution fails, unless a transaction
        /// is active or pMantainConnectionOpen is true.
        /// </summary>
        public int ExecuteNonQuery(bool pMantainConnectionOpen)
        {
            try
            {
                if (_oracleConnection.State == ConnectionState.Closed)
                {
                    _oracleConnection.Open();
                }
                return Command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (Transaction == null && !pMantainConnectionOpen)
                {
                    _oracleConnection.Close();
                }
            }
        }

        /// <summary>
        /// Runs ExecuteReader and loads every row into a new DataTable.
        /// </summary>
        public DataTable CreateDataTable()
        {
            DataTable dt = new DataTable();
            dt.Load(ExecuteReader());
            return dt;
        }
    }
}
