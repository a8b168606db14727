/*
 * Reads the database connection string and user name from appSettings; a missing key yields null.
 */
using System.Configuration;

namespace Norvorio.Payment.DataAccess
{
    internal static class ConnectionStringFactory
    {
        internal static string GetConnectionString()
        {
            return ConfigurationManager.AppSettings["database.connection"];
        }

        internal static string GetUserName()
        {
            return ConfigurationManager.AppSettings["database.username"];
        }

    }
}
