/*
 * Stores and reads measurement rows in a SQLite table through one shared connection, and every
 * call can join a transaction passed in by the caller. CreateTableIfMissing has to run first so
 * that the "measurement" table exists. Insert writes a view-model and then fills in its new id and
 * flags. Read rebuilds view-models and resolves each row's audio sample through a cache owned by
 * the caller. MarkAsDeleted sets a soft-delete flag and keeps the row. The visible-data queries
 * leave out rows flagged as deleted or log-only, and timestamps are stored as UTC seconds since
 * the Unix epoch.
 */
using Zennorio.Streams.Sqlite;
using Microsoft.Data.Sqlite;
using PortableLumberGrader.ViewModel;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using static PortableLumberGrader.ViewModel.MeasurementsTableViewModel;

namespace PortableLumberGrader.Model
{
    public class DbMeasurementsTable
    {
        /// <summary>
        /// Supplied by the caller and never opened or disposed here; every command in this class is
        /// created on it.
        /// </summary>
        private readonly SqliteConnection connection;

        internal DbMeasurementsTable(SqliteConnection conn)
        {
            connection = conn ?? throw new ArgumentNullException(nameof(conn));
        }

        /// <summary>
        /// STRICT makes SQLite reject values that do not match the declared column types, so the
        /// parameters bound below must be integers, blobs, reals and text as declared; IF NOT
        /// EXISTS leaves an existing table and its rows untouched.
        /// </summary>
        internal void CreateTableIfMissing(SqliteTransaction? transaction = null)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            cmd.CommandText =
                """

                CREATE TABLE IF NOT EXISTS "measurement" (
                    "measurement_id"     INTEGER NOT NULL,   -- unique identifier
                    "lumber_sample_id"   INTEGER NOT NULL,   -- identifies the wood sample; multiple measurements may be taken on the same sample
                    "audio_sample_id"    INTEGER NOT NULL,   -- identifies the audio sample recorded
                    "mass_raw"           BLOB NOT NULL,
                    "timestamp_sec"      REAL NOT NULL,
                    "frozen_settings"    TEXT NOT NULL,
                    "is_deleted"         INTEGER NOT NULL,
                    "is_log_only"        INTEGER NOT NULL,   -- 'log only' rows are created whenever a trigger signal is detected AND all parameters are available
                                                               -- they are strictly for debugging, the user can not see or interact with them
                    PRIMARY KEY("measurement_id" AUTOINCREMENT)
                    FOREIGN KEY("audio_sample_id") REFERENCES "audio_sample" ("audio_sample_id")
                ) STRICT;
                """;

            SqliteLogging.Log(cmd);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A STRICT table has no boolean type, so flags are stored as INTEGER 0 or 1; on reading,
        /// any non-zero value counts as true.
        /// </summary>
        private static int ConvertBool(bool b) => b ? 1 : 0;
        private static bool ConvertBool(int i) => (i != 0);

        /// <summary>
        /// Only measurement settings are accepted, and the view-model must not have a database id
        /// yet, so the same object is never inserted twice. Its audio sample must already carry a
        /// database id, because that id is read with the null-forgiving operator and the column
        /// references audio_sample.
        /// </summary>
        internal void Insert(MeasurementsTableViewModel.MeasurementVM vm, bool isLogOnly, SqliteTransaction? transaction = null)
        {
            if (vm == null)
                throw new ArgumentNullException(nameof(vm));
            if (!vm.Settings.IsMeasurementSettings)
                throw new ArgumentException("Trying to insert application settings!");
            if (vm.DatabaseId != null)
                throw new ArgumentException("Database id already present!");
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            cmd.CommandText =
                """
                INSERT INTO measurement ("lumber_sample_id", "audio_sample_id", "mass_raw", "timestamp_sec", "frozen_settings", "is_deleted", "is_log_only")
                VALUES ($lumber_sample_id, $audio_sample_id, $mass_raw, $timestamp_sec, $frozen_settings, $is_deleted, $is_log_only)
                RETURNING measurement_id;
                """;

            cmd.Parameters.AddWithValue("$lumber_sample_id", vm.SampleId);
            cmd.Parameters.AddWithValue("$audio_sample_id", vm.RawAudioSample.DatabaseId!);
            // The column is NOT NULL, so a missing mass measurement is stored as an empty blob.
            cmd.Parameters.AddWithValue("$mass_raw", vm.MassMeasurementBytes ?? Array.Empty<byte>());
            // A timestamp whose kind is Unspecified makes ToUnixTimestamp throw before anything is
            // written.
            cmd.Parameters.AddWithValue("$timestamp_sec", ToUnixTimestamp(vm.Timestamp));
            cmd.Parameters.AddWithValue("$frozen_settings", vm.Settings.ToJsonString(false));
            cmd.Parameters.AddWithValue("$is_deleted", ConvertBool(false));
            cmd.Parameters.AddWithValue("$is_log_only", ConvertBool(isLogOnly));

            SqliteLogging.Log(cmd);

            // RETURNING makes ExecuteScalar yield the new autoincrement id as a 64-bit integer,
            // which is unboxed as long and then narrowed to int.
            object returnValueObj = cmd.ExecuteScalar();
            if (returnValueObj == null)
                throw new IOException("INSERT failed!");

            vm.DatabaseId = (int)(long)returnValueObj;
            vm.DatabaseIsDeleted = false;
            vm.DatabaseIsLogOnly = isLogOnly;
        }

        /// <summary>
        /// With showHidden every row comes back, including deleted and log-only ones; otherwise
        /// only rows with both flags at 0. Rows are ordered by ascending id. The caller's
        /// audioSamplesLoaded cache is filled in as a side effect, so a repeated audio id, whether
        /// in this call or a later one, reuses the same object.
        /// </summary>
        internal MeasurementVM[] Read(bool showHidden, Dictionary<int, DbAudioSamples.AudioSample> audioSamplesLoaded, DbAudioSamples dbAudioSamples, SqliteTransaction? transaction = null)
        {
            if (audioSamplesLoaded == null)
                throw new ArgumentNullException(nameof(audioSamplesLoaded));
            if (dbAudioSamples == null)
                throw new ArgumentNullException(nameof(dbAudioSamples));

            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            if (showHidden)
            {
                cmd.CommandText =
                    """
                    SELECT measurement_id, lumber_sample_id, audio_sample_id, mass_raw, timestamp_sec, frozen_settings, is_deleted, is_log_only FROM measurement
                    ORDER BY measurement_id ASC;
                    """;
            }
            else
            {
                cmd.CommandText =
                    """
                    SELECT measurement_id, lumber_sample_id, audio_sample_id, mass_raw, timestamp_sec, frozen_settings, is_deleted, is_log_only FROM measurement
                    WHERE is_deleted == $is_deleted AND is_log_only == $is_log_only
                    ORDER BY measurement_id ASC;
                    """;

                cmd.Parameters.AddWithValue("$is_deleted", ConvertBool(false));
                cmd.Parameters.AddWithValue("$is_log_only", ConvertBool(false));
            }

            // Rows are buffered here first, and their audio samples are looked up only after the
            // reader below has been disposed.
            List<(int databaseId, int sampleId, int rawAudioSampleId, byte[] measurement, DateTime timestamp, AppSettings settings, bool isDeleted, bool isLogOnly)> loadedList = new();
            SqliteLogging.Log(cmd);
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    int databaseId = r.GetInt32(0);
                    int sampleId = r.GetInt32(1);
                    int rawAudioSampleId = r.GetInt32(2);
                    byte[] measurement;
                    // The blob is read as a stream into an array sized from the stream's length.
                    using (Stream ms = r.GetStream(3))
                    {
                        measurement = new byte[ms.Length];
                        FillArray(measurement, ms);
                    }
                    DateTime timestamp = FromUnixTimestamp(r.GetDouble(4));
                    // Frozen settings are always parsed back as measurement settings, matching the
                    // check in Insert.
                    AppSettings settings = AppSettings.FromJsonString(r.GetString(5), isMeasurementSettings: true);
                    bool isDeleted = ConvertBool(r.GetInt32(6));
                    bool isLogOnly = ConvertBool(r.GetInt32(7));

                    loadedList.Add((databaseId, sampleId, rawAudioSampleId, measurement, timestamp, settings, isDeleted, isLogOnly));
                }
            }

            MeasurementVM[] arr = new MeasurementVM[loadedList.Count];
            for (int i = 0; i < loadedList.Count; i++)
            {
                var item = loadedList[i];
                if (!audioSamplesLoaded.TryGetValue(item.rawAudioSampleId, out DbAudioSamples.AudioSample? sampleInfo))
                {
                    sampleInfo = dbAudioSamples.Read(item.rawAudioSampleId, transaction);
                    audioSamplesLoaded.Add(item.rawAudioSampleId, sampleInfo);
                }

                // The Database* properties are set from the stored flags, so the view-model
                // matches the row exactly as it was read.
                arr[i] = new MeasurementVM(item.isDeleted, item.isLogOnly, item.sampleId, item.measurement, sampleInfo, item.timestamp, item.settings, null!)
                {
                    DatabaseId = item.databaseId,
                    DatabaseIsDeleted = item.isDeleted,
                    DatabaseIsLogOnly = item.isLogOnly
                };
            }
            return arr;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. For example, a 10-byte
        /// array filled by reads of 6 and then 4 bytes ends with index 10. A zero return before the
        /// array is full means the stream is shorter than its reported length, and that throws.
        /// </summary>
        private static void FillArray(byte[] outputArray, Stream inputStream)
        {
            int index = 0;
            while (index < outputArray.Length)
            {
                int result = inputStream.Read(outputArray, index, outputArray.Length - index);
                if (result == 0)
                    throw new EndOfStreamException("Stream ended before the array could be filled up!");
                index += result;
            }
        }

        /// <summary>
        /// Returns true and sets DatabaseIsDeleted only if a row with that id was updated; an
        /// unknown id returns false and leaves the view-model unchanged. The row stays in the table
        /// and is only hidden from filtered reads.
        /// </summary>
        internal bool MarkAsDeleted(MeasurementsTableViewModel.MeasurementVM vm, SqliteTransaction? transaction = null)
        {
            if (vm == null)
                throw new ArgumentNullException(nameof(vm));
            if (vm.DatabaseId == null)
                throw new ArgumentException("Database id not available!");
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText =
                """
                UPDATE measurement
                SET is_deleted = $is_deleted
                WHERE measurement_id = $measurement_id;
                """;
            cmd.Parameters.AddWithValue("$is_deleted", ConvertBool(true));
            cmd.Parameters.AddWithValue("$measurement_id", vm.DatabaseId.Value);
            SqliteLogging.Log(cmd);
            var rows = cmd.ExecuteNonQuery();
            if (rows > 0)
            {
                vm.DatabaseIsDeleted = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts only visible rows. MAX over no rows yields SQL NULL, which arrives as DBNull and
        /// becomes null here, so a table holding only deleted or log-only rows returns null.
        /// </summary>
        internal int? GetMaxLumberSampleId(SqliteTransaction? transaction = null)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            cmd.CommandText =
                """
                SELECT MAX(lumber_sample_id) FROM measurement
                WHERE is_deleted == $is_deleted AND is_log_only == $is_log_only
                """;
            cmd.Parameters.AddWithValue("$is_deleted", ConvertBool(false));
            cmd.Parameters.AddWithValue("$is_log_only", ConvertBool(false));

            SqliteLogging.Log(cmd);

            object returnValueObj = cmd.ExecuteScalar();
            if (returnValueObj == null)
                throw new IOException("SELECT failed!");
            if (returnValueObj is DBNull)
                return null;

            return (int)(long)returnValueObj;
        }

        /// <summary>
        /// EXISTS yields 0 or 1 as a 64-bit integer, which is unboxed as long and compared with 1.
        /// </summary>
        internal bool HasVisibleMeasurements(SqliteTransaction? transaction = null)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            cmd.CommandText =
                """
                SELECT EXISTS (SELECT 1 FROM measurement WHERE is_deleted == $is_deleted AND is_log_only == $is_log_only);
                """;
            cmd.Parameters.AddWithValue("$is_deleted", ConvertBool(false));
            cmd.Parameters.AddWithValue("$is_log_only", ConvertBool(false));

            SqliteLogging.Log(cmd);

            object returnValueObj = cmd.ExecuteScalar();
            if (returnValueObj == null)
                throw new Exception("Unexpected null result from sqlite!");
            return ((long)returnValueObj == 1L);
        }

        /// <summary>
        /// UTC kind, so subtracting it from a UTC value gives the true elapsed time.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Local times are converted to UTC first; Unspecified is rejected because its offset is
        /// unknown. Example: 00:01:30 UTC on the epoch day gives 90.0.
        /// </summary>
        private static double ToUnixTimestamp(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("DateTimeKind.Unspecified is not supported");

            dt = dt.ToUniversalTime();
            TimeSpan timeSinceEpoch = dt - UnixEpoch;
            return timeSinceEpoch.TotalSeconds;
        }

        /// <summary>
        /// The result always has Utc kind, so a local time that was stored comes back as the same
        /// instant expressed in UTC.
        /// </summary>
        private static DateTime FromUnixTimestamp(double ts)
        {
            return UnixEpoch.AddSeconds(ts);
        }
    }
}
