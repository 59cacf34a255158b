/*
 * Creates SQL Server connections and commands that share a 600-second timeout.
 */
using System.Data.SqlClient;

namespace MELDADEX.Central.ObjectFactory.Helpers
{
    /// <summary>
    /// Implements a helper object for creating SQL database connections and commands.
    /// </summary>
    internal static class RHSqlConnectionHelper
    {
        public static readonly int DEFAULT_TIMEOUT = 600; // 10 Minutes

        public static SqlConnection CreateSqlConnection(string connectionString)
        {
            var csb = new SqlConnectionStringBuilder(connectionString);
            // ConnectTimeout is in seconds. The builder parses the string first, so a malformed
            // connection string throws here.
            csb.ConnectTimeout = DEFAULT_TIMEOUT;
            // With pooling off, every Open makes a new physical connection, and Close or Dispose
            // ends it.
            csb.Pooling = false;
            return new SqlConnection(csb.ConnectionString);
        }

        public static SqlCommand CreateCommand(SqlConnection sqlConn)
        {
            var cmd = sqlConn.CreateCommand();
            cmd.CommandTimeout = DEFAULT_TIMEOUT;
            return cmd;
        }

        public static SqlCommand CreateSqlCommand(SqlConnection sqlConn = null, string commandText = "")
        {
            // Both parameters have defaults, so this can build a command with no connection and no
            // text.
            return new SqlCommand(commandText, sqlConn) { CommandTimeout = DEFAULT_TIMEOUT };
        }

        public static SqlCommand CreateSqlCommand(string commandText)
        {
            return new SqlCommand(commandText) { CommandTimeout = DEFAULT_TIMEOUT };
        }

    }
}
