using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Norvorio.Payment.DataAccess
{
    /// <summary>
    /// Every command text is qualified with the configured schema user. For example, user "PAY" and
    /// "GET_ITEMS" give "PAY.GET_ITEMS". Callers must pass an unqualified object name, because a
    /// name that already carries a schema gets a second prefix.
    /// </summary>
    public sealed class WebBaseCommand : BaseCommand
    {
        #region Constructor

        /// <summary>
        /// Set a database kind of command
        /// </summary>
        /// <param name="pCommand">Command which to define to database</param>
        /// <param name="pCommandType">Text type of command</param>
        public WebBaseCommand(string pCommand, CommandType pCommandType) : base(ConnectionStringFactory.GetConnectionString(), string.Concat(ConnectionStringFactory.GetUserName(), ".", pCommand), pCommandType) { }

        /// <summary>
        /// Set a database kind of command
        /// </summary>
        /// <param name="pTransaction">Existing database transaction</param>
        /// <param name="pCommand">Command which to define to database</param>
        /// <param name="pCommandType">Text type of command</param>
        public WebBaseCommand(OracleTransaction pTransaction, string pCommand, CommandType pCommandType) : base(pTransaction, string.Concat(ConnectionStringFactory.GetUserName(), ".", pCommand), pCommandType) { }

        #endregion
    }
}
