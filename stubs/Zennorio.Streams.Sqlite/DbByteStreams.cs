// Stand-in for the Zennorio.Streams.Sqlite library (not available here): own code written from its callers.
//
// Named byte streams (e.g. the scale's raw serial bytes, named after the port) are stored as chunks,
// one row per piece of data as it was received, in this table:
//
//   CREATE TABLE "byte_stream_chunk" (
//       "chunk_id"            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, -- ascending in the order appended
//       "stream_name"         TEXT NOT NULL,     -- e.g. "COM3"
//       "timestamp_utc_ticks" INTEGER NOT NULL,  -- when the bytes arrived: DateTime.Ticks in UTC
//       "data"                BLOB NOT NULL,     -- the bytes, raw or compressed (see is_compressed)
//       "is_compressed"       INTEGER NOT NULL   -- 0: data is the raw bytes; 1: data is one zstd frame of them
//   ) STRICT;
//
// A stream's bytes are the data of its rows in chunk_id order, each decompressed where is_compressed = 1:
//   SELECT timestamp_utc_ticks, data, is_compressed FROM byte_stream_chunk WHERE stream_name = $name ORDER BY chunk_id;
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using ZstdSharp;

namespace Zennorio.Streams.Sqlite
{
    /// <summary>
    /// The byte stream table of a database.
    /// </summary>
    public class DbByteStreams
    {
        internal const string TableName = "byte_stream_chunk";

        readonly SqliteConnection connection;

        public DbByteStreams(SqliteConnection connection)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public void CreateTablesIfMissing(SqliteTransaction transaction)
        {
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText =
                    """
                    CREATE TABLE IF NOT EXISTS "byte_stream_chunk" (
                        "chunk_id"            INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        "stream_name"         TEXT NOT NULL,
                        "timestamp_utc_ticks" INTEGER NOT NULL,
                        "data"                BLOB NOT NULL,
                        "is_compressed"       INTEGER NOT NULL
                    ) STRICT;
                    """;
                SqliteLogging.Log(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// With <see cref="DbCompressionOptions.AllowLosslessCompression"/>, replaces each uncompressed
        /// chunk by its zstd (level 9) form where that is smaller; chunks that would not shrink stay raw.
        /// Compressed chunks are already zstd level 9 and are left as they are. Without that flag nothing
        /// is changed.
        /// </summary>
        public void CompressAllStreams(DbCompressionOptions options, SqliteTransaction transaction)
        {
            if ((options & DbCompressionOptions.AllowLosslessCompression) == 0)
                return;

            // All raw chunks are read first, so the reader is closed before the updates run.
            var rawChunks = new List<(long id, byte[] data)>();
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "SELECT chunk_id, data FROM byte_stream_chunk WHERE is_compressed = $is_compressed;";
                cmd.Parameters.AddWithValue("$is_compressed", 0);
                SqliteLogging.Log(cmd);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        rawChunks.Add((r.GetInt64(0), (byte[])r.GetValue(1)));
                }
            }

            int compressedCount = 0;
            using (var compressor = new Compressor(DbCompressionStreamExtensions.ZstdLevel))
            using (var cmd = this.connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE byte_stream_chunk SET data = $data, is_compressed = $is_compressed WHERE chunk_id = $chunk_id;";
                var dataParam = cmd.Parameters.Add("$data", SqliteType.Blob);
                cmd.Parameters.AddWithValue("$is_compressed", 1);
                var idParam = cmd.Parameters.Add("$chunk_id", SqliteType.Integer);
                foreach (var (id, data) in rawChunks)
                {
                    byte[] compressed = compressor.Wrap(data).ToArray();
                    if (compressed.Length >= data.Length)
                        continue;
                    dataParam.Value = compressed;
                    idParam.Value = id;
                    // Logged once rather than per chunk, as there can be very many.
                    if (compressedCount == 0)
                        SqliteLogging.Log(cmd);
                    cmd.ExecuteNonQuery();
                    compressedCount++;
                }
            }
            Zennorio.Log.FLog.Debug($"Compressed {compressedCount} of {rawChunks.Count} uncompressed byte stream chunks.");
        }
    }

    /// <summary>
    /// Queues byte stream data from any thread and appends it to the byte stream table when asked to.
    /// The "_Unlocked" methods expect the caller to hold the lock it uses for the connection.
    /// </summary>
    public class DbByteStreamAppender
    {
        readonly object queueLock = new object();
        readonly SqliteConnection connection;
        List<(string streamName, byte[] bytes, DateTime timestampUtc)> queue = new List<(string, byte[], DateTime)>();

        DbByteStreamAppender(SqliteConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Makes sure the byte stream table exists and returns an appender for the connection.
        /// </summary>
        public static DbByteStreamAppender Begin_Unlocked(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            new DbByteStreams(connection).CreateTablesIfMissing(transaction);
            return new DbByteStreamAppender(connection);
        }

        /// <param name="bytesUsedAfterwards">True when the caller goes on using the array, so it is copied;
        /// false hands the array over as it is.</param>
        /// <param name="timestamp">When the bytes arrived; null means now. Local times are converted to UTC.</param>
        public void Enqueue(string streamName, byte[] bytes, bool bytesUsedAfterwards, DateTime? timestamp)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            this.EnqueueInternal(streamName, bytesUsedAfterwards ? (byte[])bytes.Clone() : bytes, timestamp);
        }

        public void EnqueueCopy(string streamName, byte[] bytes, int start, int count, DateTime? timestamp)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(bytes, start, copy, 0, count);
            this.EnqueueInternal(streamName, copy, timestamp);
        }

        void EnqueueInternal(string streamName, byte[] bytes, DateTime? timestamp)
        {
            if (streamName == null)
                throw new ArgumentNullException(nameof(streamName));
            if (bytes.Length == 0)
                return;
            var timestampUtc = (timestamp ?? DateTime.UtcNow).ToUniversalTime();
            lock (this.queueLock)
                this.queue.Add((streamName, bytes, timestampUtc));
        }

        /// <summary>
        /// Writes every queued chunk as an uncompressed row, in the order enqueued.
        /// </summary>
        public void AppendToStreams_Unlocked(SqliteTransaction transaction)
        {
            List<(string streamName, byte[] bytes, DateTime timestampUtc)> chunks;
            lock (this.queueLock)
            {
                chunks = this.queue;
                this.queue = new List<(string, byte[], DateTime)>();
            }
            if (chunks.Count == 0)
                return;

            try
            {
                using (var cmd = this.connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText =
                        """
                        INSERT INTO byte_stream_chunk ("stream_name", "timestamp_utc_ticks", "data", "is_compressed")
                        VALUES ($stream_name, $timestamp_utc_ticks, $data, $is_compressed);
                        """;
                    var nameParam = cmd.Parameters.Add("$stream_name", SqliteType.Text);
                    var ticksParam = cmd.Parameters.Add("$timestamp_utc_ticks", SqliteType.Integer);
                    var dataParam = cmd.Parameters.Add("$data", SqliteType.Blob);
                    cmd.Parameters.AddWithValue("$is_compressed", 0);
                    for (int i = 0; i < chunks.Count; i++)
                    {
                        nameParam.Value = chunks[i].streamName;
                        ticksParam.Value = chunks[i].timestampUtc.Ticks;
                        dataParam.Value = chunks[i].bytes;
                        // Logged once rather than per chunk, as there can be very many.
                        if (i == 0)
                            SqliteLogging.Log(cmd);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                // The chunks go back to the front of the queue, so a failed insert loses nothing.
                // Once all are inserted, they are the caller's transaction's: if the caller rolls it
                // back later (say, its compression or commit fails), they are not queued again.
                lock (this.queueLock)
                    this.queue.InsertRange(0, chunks);
                throw;
            }
            Zennorio.Log.FLog.Debug($"Appended {chunks.Count} byte stream chunks.");
        }
    }
}
