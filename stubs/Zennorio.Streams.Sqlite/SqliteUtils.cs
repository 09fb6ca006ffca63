// Stand-in for the Zennorio.Streams.Sqlite library (not available here): own code written from its callers.
using System;
using Microsoft.Data.Sqlite;

namespace Zennorio.Streams.Sqlite
{
    public static class SqliteUtils
    {
        /// <summary>
        /// The name SQLite gives the connection's own database file.
        /// </summary>
        public const string MainDbLowerCase = "main";

        /// <summary>
        /// Opens a connection to the database file, creating it when missing (unless read-only).
        /// Pooling is off, so disposing the connection really closes the file.
        /// </summary>
        public static SqliteConnection CreateConnectionFromFile(string path, bool readOnly)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            };
            var connection = new SqliteConnection(builder.ToString());
            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the given database of the connection (VACUUM), giving freed pages back to the file
        /// system. Must run outside a transaction.
        /// </summary>
        public static void Compact(SqliteConnection connection, string schema)
        {
            using (var cmd = connection.CreateCommand())
            {
                // A schema name is an identifier and cannot be a parameter, so it is quoted instead.
                cmd.CommandText = "VACUUM " + QuoteIdentifier(schema) + ";";
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        internal static string QuoteIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Empty SQL identifier!");
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
