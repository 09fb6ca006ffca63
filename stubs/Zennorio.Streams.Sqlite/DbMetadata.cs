// Stand-in for the Zennorio.Streams.Sqlite library (not available here): own code written from its callers.
// Table layout (name given by the caller, e.g. "metadata"): "key" TEXT primary key, "value" any type
// (TEXT for Set(key, string), REAL for Set(key, double)).
using System;
using Microsoft.Data.Sqlite;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// A key/value table in the connection's database.
    /// </summary>
    public class DbMetadata
    {
        readonly SqliteConnection connection;
        readonly string quotedTableName;

        public DbMetadata(SqliteConnection connection, string tableName)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.quotedTableName = SqliteUtils.QuoteIdentifier(tableName);
        }

        public void CreateTableIfMissing(SqliteTransaction transaction)
        {
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // "value" has no declared type, so each row keeps the type it was written with.
                cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {this.quotedTableName} (\"key\" TEXT NOT NULL PRIMARY KEY, \"value\");";
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        public bool ContainsKey(string key)
        {
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.CommandText = $"SELECT EXISTS (SELECT 1 FROM {this.quotedTableName} WHERE \"key\" = $key);";
                cmd.Parameters.AddWithValue("$key", key);
                SqliteLogging.Log(cmd);
                return (long)cmd.ExecuteScalar() == 1L;
            }
        }

        /// <returns>Null when the key is absent.</returns>
        public string GetString(string key)
        {
            object value = this.GetValue(key);
            return value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <returns>Null when the key is absent.</returns>
        public double? GetDouble(string key)
        {
            object value = this.GetValue(key);
            return value == null ? (double?)null : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <returns>Null when the key is absent or its value is NULL.</returns>
        object GetValue(string key)
        {
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.CommandText = $"SELECT \"value\" FROM {this.quotedTableName} WHERE \"key\" = $key;";
                cmd.Parameters.AddWithValue("$key", key);
                SqliteLogging.Log(cmd);
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public void Set(string key, string value)
        {
            this.SetValue(key, value);
        }

        public void Set(string key, double value)
        {
            this.SetValue(key, value);
        }

        void SetValue(string key, object value)
        {
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.CommandText = $"INSERT OR REPLACE INTO {this.quotedTableName} (\"key\", \"value\") VALUES ($key, $value);";
                cmd.Parameters.AddWithValue("$key", key);
                cmd.Parameters.AddWithValue("$value", value ?? (object)DBNull.Value);
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        public void Delete(string key)
        {
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.CommandText = $"DELETE FROM {this.quotedTableName} WHERE \"key\" = $key;";
                cmd.Parameters.AddWithValue("$key", key);
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
