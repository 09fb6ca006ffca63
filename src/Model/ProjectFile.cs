/*
 * Represents one open project: an SQLite database in the application's project folder, kept under
 * a file lock, holding measurements, audio samples, recorded serial byte streams and key/value
 * metadata. A project outside that folder is copied into it first, and the original path is kept
 * as the user-visible path. SaveTo compacts the working database and backs it up to a chosen file,
 * which then becomes the user-visible path. New working files get timestamped names that skip
 * existing ones, and the folder is capped in size. Database work runs under one lock object.
 * Serial data is queued without the lock and written under it, in one transaction, by
 * AppendEnqueuedSerialDataToDatabase or on disposal.
 */
using Zennorio.Log;
using Zennorio.Streams.Sqlite;
using Zennorio.Utils;
using Microsoft.Data.Sqlite;
using PortableLumberGrader.ViewModel;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PortableLumberGrader.Model
{
    /// <summary>
    /// Owns both the file lock and the connection it is given, and releases both in OnDispose.
    /// </summary>
    class ProjectFile : DisposableBase
    {
        /// <summary>
        /// Guards the connection, the table helpers, the audio cache and the two backing fields;
        /// the enqueue methods are the only database-facing members that do not take it.
        /// </summary>
        readonly object syncLock = new object();
        readonly FileLocker lockedFile;
        readonly SqliteConnection connection;
        readonly DbMeasurementsTable dbMeasurementsTable;
        readonly DbByteStreamAppender dbByteStreamAppender;
        readonly DbByteStreams dbByteStreams;
        readonly DbMetadata dbMetadata;

        readonly DbAudioSamples dbAudioSamples;
        /// <summary>
        /// Lives as long as the project and is handed, together with the audio table, to every
        /// measurements read.
        /// </summary>
        readonly Dictionary<int, DbAudioSamples.AudioSample> audioSampleCache = new Dictionary<int, DbAudioSamples.AudioSample>();

        string _userVisibleFilePath;
        bool _hasChanged;
        /// <summary>
        /// 0 while open and 1 once closed; it is swapped atomically so the connection is closed
        /// only once.
        /// </summary>
        int isConnectionClosed;

        /// <summary>
        /// For example: "2024-03-14T16:33:20+02:00" (with a 'T' in the middle)
        /// </summary>
        const string IsoDateTimeSecondsFormat = "yyyy-MM-dd'T'HH:mm:ssK";

        /// <returns>Null if failed.</returns>
        private static ProjectFile CreateNewAt(string dbFilePath, out FileLocker.UserFacingIOException ioException)
        {
            // There are three outcomes: a project; null with ioException set when the failure
            // contains a user-facing IO exception; or a wrapping exception for anything else.
            ioException = null;

            Exception exception = null;
            FileLocker lockedFile = null;
            SqliteConnection conn = null;
            try
            {
                lockedFile = CreateLockedSqliteFile(dbFilePath);
                conn = SqliteUtils.CreateConnectionFromFile(lockedFile.FullPath, false);

                // A brand-new file, so the constructor stamps the creation date and project id.
                return new ProjectFile(lockedFile, conn, true)
                {
                    UserVisibleFilePath = null,
                };
            }
            catch (Exception ex)
            {
                // Any partly acquired connection and lock are released before deciding how to
                // report the failure. Failure paths here dispose the lock with false, whereas
                // OnDispose passes true.
                exception = ex;
                conn?.Dispose();
                conn = null;
                lockedFile?.Dispose(false);
                lockedFile = null;
            }

            FLog.Error("Failed to lock project file!", exception);

            // The user-facing IO exception may be nested inside the caught one.
            ioException = exception.FindFirstException<FileLocker.UserFacingIOException>();
            if (ioException == null)
                throw new Exception("Failed to lock project file!", exception);
            return null;
        }

        /// <param name="file">This ProjectFile object assumes ownership of this FileLocker and will be responsible disposing it.</param>
        /// <param name="conn">This ProjectFile object assumes ownership of this SqliteConnection and will be responsible disposing it.</param>
        /// <exception cref="ArgumentNullException">Parameter is null.</exception>
        private ProjectFile(FileLocker file, SqliteConnection conn, bool isNewFile)
        {
            // Each helper also creates its missing tables, so opening an empty file adds them all.
            // The metadata table must exist before the isNewFile block, because CreationDate and
            // ProjectId are stored there.
            this.lockedFile = file ?? throw new ArgumentNullException(nameof(file));
            this.connection = conn ?? throw new ArgumentNullException(nameof(conn));

            this.dbMeasurementsTable = new DbMeasurementsTable(this.connection);
            this.dbMeasurementsTable.CreateTableIfMissing();

            this.dbByteStreamAppender = DbByteStreamAppender.Begin_Unlocked(this.connection, null);
            this.dbByteStreams = new DbByteStreams(this.connection);
            this.dbByteStreams.CreateTablesIfMissing(null);

            this.dbMetadata = new DbMetadata(this.connection, "metadata");
            this.dbMetadata.CreateTableIfMissing(null);

            this.dbAudioSamples = new DbAudioSamples(this.connection);
            this.dbAudioSamples.CreateTableIfMissing();

            // Only new files get these values. Both setters throw if the key already exists, so an
            // opened file keeps its original date and id.
            if (isNewFile)
            {
                this.CreationDate = DateTime.UtcNow;
                this.ProjectId = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Creates a new file in the project folder under a free timestamp name, creating the
        /// folder first if needed. The results follow CreateNewAt.
        /// </summary>
        internal static ProjectFile CreateNew(out FileLocker.UserFacingIOException ioException)
        {
            Directory.CreateDirectory(AppDataProjectDirPath);
            string dbFilePath = CreateFreeTimestampFilePath();

            return CreateNewAt(dbFilePath, out ioException);
        }

        /// <summary>
        /// Opens an existing project file. Copies the project file to the AppData project directory if it's not already in it.
        /// </summary>
        internal static ProjectFile OpenExisting(string userFilePath, out FileLocker.UserFacingIOException ioException)
        {
            // A file already in the project folder is opened in place, and a null user-visible
            // path marks that the working file is the project itself.
            if (IsProjectFileInAppData(userFilePath))
            {
                var pf = OpenExistingFile(userFilePath, out ioException);
                if (pf != null)
                    pf.UserVisibleFilePath = null;
                return pf;
            }

            Directory.CreateDirectory(AppDataProjectDirPath);
            // Holding the user's file while it is copied turns a file that another program holds
            // into the user-facing error, as for files inside the folder.
            FileLocker userFile;
            try
            {
                userFile = FileLocker.Lock(userFilePath, FileMode.Open, false, false, true, false, FileShare.Read);
            }
            catch (FileLocker.UserFacingIOException ex)
            {
                FLog.Error("Failed to lock project file!", ex);
                ioException = ex;
                return null;
            }

            var tempDbFilePath = CreateFreeTimestampFilePath();
            using (userFile)
            try
            {
                // The copy takes a name that no project in the folder has. On failure it is
                // deleted, so no orphan copy counts toward the folder quota.
                File.Copy(userFilePath, tempDbFilePath, true);
                // On success the copy becomes the working file, and userFilePath is kept as the
                // user-visible path; the lock on the user's file is released when the using block
                // ends.
                var pf = OpenExistingFile(tempDbFilePath, out ioException);
                if (pf == null)
                {
                    // Null means a user-facing IO exception was reported through ioException, so
                    // the unused copy is removed before null is returned.
                    if (File.Exists(tempDbFilePath))
                        File.Delete(tempDbFilePath);
                }
                else
                {
                    pf.UserVisibleFilePath = userFilePath;
                }
                return pf;
            }
            catch
            {
                if (File.Exists(tempDbFilePath))
                    File.Delete(tempDbFilePath);
                throw;
            }
        }

        /// <summary>
        /// Compares the file's fully resolved directory with the project folder; a relative path is
        /// first resolved against the current directory. Files in subfolders of the project folder
        /// count as outside it.
        /// </summary>
        internal static bool IsProjectFileInAppData(string projectFilePath)
        {
            var dirPath = Path.GetDirectoryName(Path.GetFullPath(projectFilePath));
            return FileLocker.IsSamePath(dirPath, AppDataProjectDirPath);
        }

        /// <param name="projectFilePath">Its directory must be <see cref="AppDataProjectDirPath"/></param>
        private static ProjectFile OpenExistingFile(string projectFilePath, out FileLocker.UserFacingIOException ioException)
        {
            // Same three outcomes as CreateNewAt: a project, null with ioException set, or a
            // wrapping exception.
            FileLocker fileLocker = null;
            Exception exception = null;
            try
            {
                fileLocker = FileLocker.Lock(projectFilePath, FileMode.Open, true, true, true, true, FileShare.ReadWrite);
                var pf = OpenDbFile(fileLocker);
                ioException = null;
                return pf;
            }
            catch (Exception ex)
            {
                exception = ex;
                fileLocker?.Dispose(false);
                fileLocker = null;
            }

            FLog.Error("Failed to lock project file!", exception);

            ioException = exception.FindFirstException<FileLocker.UserFacingIOException>();
            if (ioException == null)
                throw new Exception("Failed to lock project file!", exception);

            return null;
        }

        /// <summary>
        /// Creates or truncates the file and holds it while sharing read and write access, so the
        /// SQLite connection can open the same path.
        /// </summary>
        private static FileLocker CreateLockedSqliteFile(string filePath)
        {
            return FileLocker.Lock(
                filePath,
                FileMode.Create,
                writeAccess: false,
                deleteOnClose: false,
                sequentialScan: true,
                hidden: false,
                share: FileShare.ReadWrite);
        }

        /// <summary>
        /// Takes ownership of lockedFile. On any failure, both the connection and the lock are
        /// disposed before the exception is rethrown.
        /// </summary>
        private static ProjectFile OpenDbFile(FileLocker lockedFile)
        {
            SqliteConnection conn = null;
            try
            {
                conn = SqliteUtils.CreateConnectionFromFile(lockedFile.FullPath, false);
                return new ProjectFile(lockedFile, conn, false);
            }
            catch
            {
                conn?.Dispose();
                conn = null;
                lockedFile?.Dispose(false);
                lockedFile = null;
                throw;
            }
        }

        /// <summary>
        /// Built from the settings directory on each access.
        /// </summary>
        internal static string AppDataProjectDirPath => Path.Combine(AppSettings.SettingsDirPath, "project");

        /// <summary>
        /// Unspecified-kind times are rejected because ToLocalTime would treat them as UTC; a null
        /// timestamp means the current local time.
        /// </summary>
        internal static string CreateTimestampFileName(DateTime? timestamp = null)
        {
            if (timestamp != null && timestamp.Value.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} is not supported!");

            var ts = (timestamp ?? DateTime.Now).ToLocalTime();
            // For example, 14 March 2024 16:33:20 local time gives "2024-03-14_16-33-20.fplg". Two
            // files created within the same second get the same name; CreateFreeTimestampFilePath
            // passes over a name that is taken.
            return ts.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".fplg";
        }

        /// <summary>
        /// A path in the project folder named after the current local time. A name that another
        /// project file already has is passed over for the next second, so no project is overwritten.
        /// </summary>
        private static string CreateFreeTimestampFilePath()
        {
            // For example, if the files for 16-33-20 and 16-33-21 exist, the loop returns the path
            // for 16-33-22.
            var timestamp = DateTime.Now;
            string path;
            while (File.Exists(path = Path.Combine(AppDataProjectDirPath, CreateTimestampFileName(timestamp))))
                timestamp = timestamp.AddSeconds(1);
            return path;
        }

        /// <summary>
        /// Keeps the project folder within 100 MB, judging file age by last access time. Failures
        /// are only logged, so callers are not interrupted.
        /// </summary>
        internal static void EnforceAppDataProjectDirectorySizeQuota()
        {
            try
            {
                DirectorySize.EnforceQuota(
                    directoryPath: AppDataProjectDirPath,
                    maxDirectorySizeMegaBytes: 100,
                    deleteReadOnlyFilesFirstWhenNecessary: false,
                    fileAgeSource: DirectorySize.FileAgeSource.AccessTime);
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to enforce projects directory size quota!", ex);
            }
        }

        // If the project file is in the app data directory, then that file is the real file of the project.
        // If the project file is somewhere else, then it's just a copy of that file, 
        // in which case a copy of this new project state is to be saved on the the file path provided by this property.
        internal string UserVisibleFilePath
        {
            get { lock (syncLock) return _userVisibleFilePath; }
            private set { lock (syncLock) _userVisibleFilePath = value; }
        }

        /// <summary>
        /// The working file inside the project folder; SaveTo writes copies elsewhere.
        /// </summary>
        internal string StreamingDbFilePath => lockedFile.FullPath;

        /// <summary>
        /// Set by measurement changes that are not log-only and cleared by SaveTo.
        /// </summary>
        public bool HasChanged
        {
            get { lock (syncLock) return _hasChanged; }
            private set { lock (syncLock) _hasChanged = value; }
        }

        /// <summary>
        /// Flushes queued serial data and closes the connection. It then releases the file lock
        /// with true, unlike the failure paths that pass false, and clears the user-visible path.
        /// </summary>
        protected override void OnDispose()
        {
            lock (syncLock)
            {
                this.CloseConnection_Unlocked();

                this.lockedFile.Dispose(true);
                this.UserVisibleFilePath = null;
            }
        }

        private void CloseConnection_Unlocked()
        {
            // Second and later calls return at once.
            if (Interlocked.Exchange(ref isConnectionClosed, 1) != 0)
                return;

            // Queued serial data is written and the streams compressed before closing, so data
            // still in the queue reaches the file. The disposal check is skipped because disposal
            // is already under way.
            this.AppendEnqueuedSerialDataToDatabase_WithoutDisposalCheck(true);

            // Dispose connection without Sqlite_BackupDatabase since the file is in the project directory.
            this.connection?.Dispose();
        }

        /// <summary>
        /// Compacts the project database, backs it up to a new location and makes that file the user-visible file path of this project.
        /// </summary>
        public void SaveTo(string newUserVisibleFilePath)
        {
            // The target is locked first, outside syncLock, and created or truncated; if that lock
            // fails, the project itself is untouched.
            using (var file = FileLocker.Lock(newUserVisibleFilePath, FileMode.Create, false, false, true, false, FileShare.ReadWrite))
            {
                lock (syncLock)
                {
                    // Stored before the backup, so the copy carries the new save time.
                    this.LastSaveTime = DateTime.UtcNow;
                    // Compacts the working database before it is copied.
                    SqliteUtils.Compact(this.connection, SqliteUtils.MainDbLowerCase);

                    using (var conn = SqliteUtils.CreateConnectionFromFile(file.FullPath, false))
                    {
                        // Copies the whole database into the target file through the SQLite backup
                        // API.
                        this.connection.BackupDatabase(conn);

                        // Cleared only after the backup completes, so an exception leaves the
                        // project marked as changed.
                        this.HasChanged = false;
                        this.UserVisibleFilePath = file.FullPath;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the samples and returns the record the table helper produced for them.
        /// </summary>
        internal DbAudioSamples.AudioSample AddAudioSample(int sampleRate, float[] samples)
        {
            ThrowIfDisposed();

            lock (this.syncLock)
            {
                this.dbAudioSamples.Add(sampleRate, samples, out var outSample);
                return outSample;
            }
        }

        /// <summary>
        /// Log-only rows are stored too, but they do not mark the project as changed.
        /// </summary>
        internal void AddMeasurement(MeasurementsTableViewModel.MeasurementVM vm, bool isLogOnly)
        {
            ThrowIfDisposed();

            lock (this.syncLock)
            {
                this.dbMeasurementsTable.Insert(vm, isLogOnly, null);
                if (!isLogOnly)
                {
                    this.HasChanged = true;
                }
            }
        }

        /// <summary>
        /// The row is marked as deleted, not removed; whether this counts as a change depends on
        /// the row's own IsLogOnly.
        /// </summary>
        internal void MarkMeasurementAsDeleted(MeasurementsTableViewModel.MeasurementVM vm)
        {
            ThrowIfDisposed();

            lock (this.syncLock)
            {
                this.dbMeasurementsTable.MarkAsDeleted(vm, null);
                if (!vm.IsLogOnly)
                {
                    this.HasChanged = true;
                }
            }
        }

        /// <summary>
        /// showHidden is passed through; audio samples are resolved through the shared cache.
        /// </summary>
        internal MeasurementsTableViewModel.MeasurementVM[] ReadMeasurements(bool showHidden)
        {
            ThrowIfDisposed();

            lock (this.syncLock)
            {
                return this.dbMeasurementsTable.Read(showHidden, this.audioSampleCache, this.dbAudioSamples, null);
            }
        }

        /// <summary>
        /// The nullable result comes straight from the table helper.
        /// </summary>
        internal int? GetMaxLumberSampleId()
        {
            ThrowIfDisposed();

            lock (this.syncLock)
            {
                return this.dbMeasurementsTable.GetMaxLumberSampleId();
            }
        }

        internal bool HasVisibleMeasurements()
        {
            ThrowIfDisposed();

            lock (this.syncLock)
            {
                return this.dbMeasurementsTable.HasVisibleMeasurements();
            }
        }

        /// <summary>
        /// The bytes are only queued in the appender. They reach the database in
        /// AppendEnqueuedSerialDataToDatabase or on disposal.
        /// </summary>
        internal void EnqueueSerialData(string stream_name, byte[] bytes, bool bytesUsedAfterwards, DateTime? timestamp = null)
        {
            ThrowIfDisposed();

            this.dbByteStreamAppender.Enqueue(stream_name, bytes, bytesUsedAfterwards, timestamp);
        }

        /// <summary>
        /// Queues count bytes starting at startIndex.
        /// </summary>
        internal void EnqueueSerialDataCopy(string stream_name, byte[] bytes, int startIndex, int count, DateTime? timestamp = null)
        {
            ThrowIfDisposed();

            this.dbByteStreamAppender.EnqueueCopy(stream_name, bytes, startIndex, count, timestamp);
        }

        /// <summary>
        /// Pass true to also compress the streams and compact the file afterwards.
        /// </summary>
        internal void AppendEnqueuedSerialDataToDatabase(bool compressByteStreamsAfterwards)
        {
            ThrowIfDisposed();

            AppendEnqueuedSerialDataToDatabase_WithoutDisposalCheck(compressByteStreamsAfterwards);
        }

        /// <summary>
        /// Appending and optional compression share one transaction, so a failure in either rolls
        /// back both: the using block disposes the uncommitted transaction after the rethrow.
        /// Compaction runs only after the commit.
        /// </summary>
        private void AppendEnqueuedSerialDataToDatabase_WithoutDisposalCheck(bool compressByteStreamsAfterwards)
        {
            lock (this.syncLock)
            {
                SqliteLogging.LogBeginTransaction();
                using (var trans = this.connection.BeginTransaction())
                {
                    try
                    {
                        this.dbByteStreamAppender.AppendToStreams_Unlocked(trans);
                        if (compressByteStreamsAfterwards)
                            this.dbByteStreams.CompressAllStreams(DbCompressionOptions.CompressOnlyUncompressedStreams | DbCompressionOptions.AllowLosslessCompression, trans);
                    }
                    catch
                    {
                        SqliteLogging.LogRollback();
                        throw;
                    }
                    SqliteLogging.LogCommit();

                    // Wrapped so that the change in file size across the commit is logged.
                    using (SqliteLogging.BeginLogFileSizeDelta(this.connection))
                        trans.Commit();

                    if (compressByteStreamsAfterwards)
                    {
                        using (SqliteLogging.BeginLogFileSizeDelta(this.connection))
                            SqliteUtils.Compact(this.connection, SqliteUtils.MainDbLowerCase);
                    }
                }
            }
        }

        /// <summary>
        /// Stored once in metadata as an ISO UTC string. The setter refuses to overwrite, and only
        /// the constructor calls it, for new files.
        /// </summary>
        public DateTime CreationDate
        {
            get
            {
                lock (this.syncLock)
                    return ParseUtcDateTimeSecondsString(this.dbMetadata.GetString("creationDate"));
            }
            private set
            {
                lock (this.syncLock)
                {
                    if (this.dbMetadata.ContainsKey("creationDate"))
                        throw new InvalidOperationException("Key already exists!");
                    this.dbMetadata.Set("creationDate", ToUtcDateTimeSecondsString(value));
                }
            }
        }

        /// <summary>
        /// In UTC, precision in seconds.
        /// Null if this project is new and hasn't been saved.
        /// </summary>
        public DateTime? LastSaveTime
        {
            // Read from metadata on every access; null until SaveTo has run on this database.
            get
            {
                lock (this.syncLock)
                {
                    var str = this.dbMetadata.GetString("lastSaveTime");
                    return str == null ? (DateTime?)null : ParseUtcDateTimeSecondsString(str);
                }
            }
            private set
            {
                // Null is rejected, so the value cannot be cleared.
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                lock (this.syncLock)
                {
                    this.dbMetadata.Set("lastSaveTime", ToUtcDateTimeSecondsString(value.Value));
                }
            }
        }

        public Guid ProjectId
        {
            get
            {
                // Stored as 32 hex digits without dashes (format "n") and parsed with the same
                // format.
                lock (this.syncLock)
                    return Guid.ParseExact(this.dbMetadata.GetString("projectId"), "n");
            }
            private set
            {
                lock (this.syncLock)
                {
                    if (this.dbMetadata.ContainsKey("projectId"))
                        throw new InvalidOperationException("Key already exists!");
                    this.dbMetadata.Set("projectId", value.ToString("n", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Rejects Unspecified, the default kind, because ToUniversalTime would treat it as local
        /// time. For example, local 2024-03-14 16:33:20 at +02:00 is stored as
        /// "2024-03-14T14:33:20Z".
        /// </summary>
        static string ToUtcDateTimeSecondsString(DateTime dateTime)
        {
            if (dateTime.Kind == default)
                throw new ArgumentException($"Unspecified {nameof(DateTimeKind)} is not supported!");

            return dateTime.ToUniversalTime().ToString(IsoDateTimeSecondsFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// AssumeUniversal together with AdjustToUniversal returns a UTC-kind value, including for
        /// strings without an offset. The format has no sub-second part, so precision is whole
        /// seconds.
        /// </summary>
        static DateTime ParseUtcDateTimeSecondsString(string dateTimeString)
        {
            return DateTime.ParseExact(dateTimeString, IsoDateTimeSecondsFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite
                | DateTimeStyles.AllowTrailingWhite
                | DateTimeStyles.AllowInnerWhite
                | DateTimeStyles.AdjustToUniversal
                | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Stored in metadata as meters, so a length in any unit is converted; assigning null
        /// deletes the key.
        /// </summary>
        public UnitsNet.Length? LastWidth { get => this.GetDimension("lastWidthM"); set => this.SetDimension("lastWidthM", value); }
        public UnitsNet.Length? LastHeight { get => this.GetDimension("lastHeightM"); set => this.SetDimension("lastHeightM", value); }
        public UnitsNet.Length? LastLength { get => this.GetDimension("lastLengthM"); set => this.SetDimension("lastLengthM", value); }

        /// <summary>
        /// A missing key reads as null.
        /// </summary>
        private UnitsNet.Length? GetDimension(string key)
        {
            double? meters;
            lock (this.syncLock)
                meters = this.dbMetadata.GetDouble(key);
            return meters == null ? (UnitsNet.Length?)null : UnitsNet.Length.FromMeters(meters.Value);
        }

        private void SetDimension(string key, UnitsNet.Length? dim)
        {
            lock (this.syncLock)
            {
                if (dim == null)
                    this.dbMetadata.Delete(key);
                else
                    this.dbMetadata.Set(key, dim.Value.Meters);
            }
        }
    }
}
