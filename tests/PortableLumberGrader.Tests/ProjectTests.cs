/*
 * Tests ProjectFile end to end, on real files in the per-user project folder. The areas covered
 * are creating a project there, its size quota, storing audio and measurement rows and reading
 * them back, saving to a user path and reopening, soft deletion, and rejecting bad inserts and
 * audio blobs. The static constructor runs TestEnv.Init before any test, so that folder lies under
 * a temporary root. OpenNewProject and Store are the helpers most tests build on. Store always
 * adds the audio sample before the row that refers to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using Xunit;
using static PortableLumberGrader.ViewModel.MeasurementsTableViewModel;

namespace PortableLumberGrader.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Init returns at once if the module initializer already ran it, so each test class can
        /// call it without loading settings twice.
        /// </summary>
        static ProjectTests() => TestEnv.Init();

        /// <summary>A new project as MainViewModel makes it.</summary>
        internal static ProjectFile OpenNewProject()
        {
            ProjectFile.EnforceAppDataProjectDirectorySizeQuota();
            var project = ProjectFile.CreateNew(out var ioException);
            // A failed create fails the test here, instead of later through a null project.
            Assert.Null(ioException);
            return project;
        }

        /// <summary>Stores a tap of a 4 m board as ResultsViewModel does: the audio first, then the row.</summary>
        internal static MeasurementVM Store(ProjectFile project, int sampleId, bool isLogOnly = false)
        {
            // AddAudioSample gives back the stored sample with its DatabaseId, which the row
            // needs. Tap(400, 600) is ceil(0.847 * 400 * 48000 / 1000) = ceil(16262.4) = 16263
            // samples.
            var audio = project.AddAudioSample(48000, TestEnv.Tap(400, 600));
            // The mass bytes are the scale frame for 9.1 kg. The settings are a frozen measurement
            // copy, not AppSettings.Current, which AddMeasurement refuses.
            var vm = new MeasurementVM(false, isLogOnly, sampleId, TestEnv.Bytes(TestEnv.Frame(9.1)), audio,
                DateTime.UtcNow, TestEnv.MeasurementSettings(), AudioPeakDetector.Result.InvalidResult);
            // isLogOnly goes to both the view model and the insert, so the two always agree.
            project.AddMeasurement(vm, isLogOnly);
            return vm;
        }

        [Fact]
        public void NewProject_IsLockedInTheProjectFolder_AndTheQuotaRemovesTheOldestFiles()
        {
            // A fresh profile has no project folder yet.
            if (Directory.Exists(ProjectFile.AppDataProjectDirPath))
                Directory.Delete(ProjectFile.AppDataProjectDirPath, true);
            // Lower bound for CreationDate, set one second early as a margin.
            var before = DateTime.UtcNow.AddSeconds(-1);

            ProjectFile.EnforceAppDataProjectDirectorySizeQuota();
            using var project = ProjectFile.CreateNew(out var ioException);

            // This passes both when no exception came back and when one came back without an OS
            // message.
            Assert.Null(ioException?.OsErrorMessage);
            Assert.Equal(".fplg", Path.GetExtension(project.StreamingDbFilePath));
            Assert.True(File.Exists(project.StreamingDbFilePath));
            Assert.True(ProjectFile.IsProjectFileInAppData(project.StreamingDbFilePath));
            Assert.Null(project.UserVisibleFilePath);
            Assert.InRange(project.CreationDate, before, DateTime.UtcNow);
            Assert.NotEqual(Guid.Empty, project.ProjectId);
            // The open project holds its file, so an exclusive open must fail. ThrowsAny also
            // accepts subclasses of IOException.
            Assert.ThrowsAny<IOException>(() => new FileStream(project.StreamingDbFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());

            // 110 MB of older files exceed the 100 MB quota: only the oldest has to go.
            string oldest = OldFile("oldest.fplg", 60, TimeSpan.FromDays(3));
            string older = OldFile("older.fplg", 50, TimeSpan.FromDays(2));
            // Removing the 60 MB file leaves 50 MB plus the small open project, which is under 100
            // MB. Trimming therefore stops there, and the open project is never removed.
            ProjectFile.EnforceAppDataProjectDirectorySizeQuota();
            Assert.False(File.Exists(oldest));
            Assert.True(File.Exists(older));
            Assert.True(File.Exists(project.StreamingDbFilePath));
            // Removes the remaining 50 MB, so that it does not count against the quota in later
            // tests that share the folder.
            File.Delete(older);

            // Makes a file of the given size without writing data. Its age is set through the last
            // access time, which is what decides "oldest" here.
            static string OldFile(string name, int megaBytes, TimeSpan age)
            {
                string path = Path.Combine(ProjectFile.AppDataProjectDirPath, name);
                // The L suffixes make the byte count a long, the type SetLength takes.
                using (var fs = new FileStream(path, FileMode.Create))
                    fs.SetLength(megaBytes * 1024L * 1024L);
                File.SetLastAccessTimeUtc(path, DateTime.UtcNow - age);
                return path;
            }
        }

        [Fact]
        public void StoreTap_ReadMeasurementsGivesTheRowBack_AndHidesLogOnlyRows()
        {
            using var project = OpenNewProject();
            float[] samples = TestEnv.Tap(400, 600);
            byte[] mass = TestEnv.Bytes(TestEnv.Frame(9.1));
            // The milliseconds check that sub-second precision survives the round trip through the
            // database.
            var timestamp = new DateTime(2024, 3, 14, 14, 33, 20, 250, DateTimeKind.Utc);
            var settings = TestEnv.MeasurementSettings();

            var audio = project.AddAudioSample(48000, samples);
            // Both rows share one audio sample. The log-only row (8) is inserted first, so it
            // comes first in the full read.
            project.AddMeasurement(new MeasurementVM(false, true, 8, mass, audio, timestamp, settings, AudioPeakDetector.Result.InvalidResult), true);
            project.AddMeasurement(new MeasurementVM(false, false, 7, mass, audio, timestamp, settings, AudioPeakDetector.Result.InvalidResult), false);

            var row = Assert.Single(project.ReadMeasurements(false));
            Assert.Equal(7, row.SampleId);
            Assert.Equal(mass, row.MassMeasurementBytes);
            Assert.Equal(audio.DatabaseId, row.RawAudioSample.DatabaseId);
            Assert.Equal(48000, row.RawAudioSample.SampleRate);
            Assert.Equal(samples, row.RawAudioSample.Samples);
            Assert.Equal(timestamp, row.Timestamp);
            Assert.True(row.Settings.IsMeasurementSettings);
            // Settings are compared through their JSON text.
            Assert.Equal(settings.ToJsonString(false), row.Settings.ToJsonString(false));
            // ReadMeasurements(true) includes log-only rows, in insertion order.
            Assert.Equal(new[] { 8, 7 }, project.ReadMeasurements(true).Select(m => m.SampleId));
            Assert.True(project.ReadMeasurements(true)[0].IsLogOnly);
        }

        [Fact]
        public void SaveCloseReopen_CopiesIntoTheProjectFolder_AndReadsTheSameRows()
        {
            string userPath = Path.Combine(TestEnv.NewTempDir(), "boards.fplg");
            // Other projects already named for these seconds keep their files: new and copied projects take free names.
            Directory.CreateDirectory(ProjectFile.AppDataProjectDirPath);
            var now = DateTime.Now;
            // Takes the timestamp names for this second and the next four. A new or reopened
            // project that reused such a name would overwrite one, which the last assert would
            // catch.
            var others = Enumerable.Range(0, 5).Select(s => Path.Combine(ProjectFile.AppDataProjectDirPath, ProjectFile.CreateTimestampFileName(now.AddSeconds(s)))).ToArray();
            foreach (var other in others)
                File.WriteAllText(other, "other project");
            DateTime creationDate;
            DateTime? lastSaveTime;
            Guid projectId;
            using (var project = OpenNewProject())
            {
                // A log-only row alone leaves HasChanged false. Only the visible row below sets
                // it.
                Store(project, 4, isLogOnly: true);
                Assert.False(project.HasChanged);
                Store(project, 4);
                Assert.True(project.HasChanged);
                Assert.Null(project.LastSaveTime);

                var before = DateTime.UtcNow.AddSeconds(-1);
                // Saving clears HasChanged and records LastSaveTime and the full user path.
                project.SaveTo(userPath);

                Assert.False(project.HasChanged);
                Assert.InRange(project.LastSaveTime.Value, before, DateTime.UtcNow);
                Assert.Equal(Path.GetFullPath(userPath), project.UserVisibleFilePath);
                creationDate = project.CreationDate;
                lastSaveTime = project.LastSaveTime;
                projectId = project.ProjectId;
            }

            // Reopening works on a fresh copy in the project folder, not on the user's file. That
            // file stays the visible path, exactly as passed.
            using (var reopened = ProjectFile.OpenExisting(userPath, out var ioException))
            {
                Assert.Null(ioException?.OsErrorMessage);
                Assert.True(ProjectFile.IsProjectFileInAppData(reopened.StreamingDbFilePath));
                Assert.NotEqual(Path.GetFullPath(userPath), Path.GetFullPath(reopened.StreamingDbFilePath));
                Assert.Equal(userPath, reopened.UserVisibleFilePath);
                Assert.Equal(new[] { 4 }, reopened.ReadMeasurements(false).Select(m => m.SampleId));
                // The log-only row is saved too: both rows come back.
                Assert.Equal(2, reopened.ReadMeasurements(true).Length);
                Assert.Equal(projectId, reopened.ProjectId);
                Assert.Equal(creationDate, reopened.CreationDate);
                Assert.Equal(lastSaveTime, reopened.LastSaveTime);
                Assert.False(reopened.HasChanged);
            }
            Assert.All(others, other => Assert.Equal("other project", File.ReadAllText(other)));
        }

        [Fact]
        public void OpenExisting_FileHeldByAnotherProgram_GivesTheUserFacingErrorAndNoProject()
        {
            string userPath = Path.Combine(TestEnv.NewTempDir(), "held.fplg");
            using (var project = OpenNewProject())
                project.SaveTo(userPath);
            // Counted after the save, so the check after the failed open sees only files that the
            // open itself left behind.
            int filesBefore = Directory.GetFiles(ProjectFile.AppDataProjectDirPath).Length;

            // The exclusive stream stands in for another program holding the file until the block
            // ends.
            using (new FileStream(userPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var project = ProjectFile.OpenExisting(userPath, out var ioException);

                Assert.Null(project);
                Assert.False(string.IsNullOrEmpty(ioException?.OsErrorMessage));
            }
            // No orphan copy is left behind in the project folder.
            Assert.Equal(filesBefore, Directory.GetFiles(ProjectFile.AppDataProjectDirPath).Length);
        }

        [Fact]
        public void Delete_HidesTheRow_AndSampleIdsIgnoreDeletedAndLogOnlyRows()
        {
            using var project = OpenNewProject();
            Store(project, 3);
            Store(project, 5);
            Store(project, 9, isLogOnly: true);
            var rows = project.ReadMeasurements(false);
            // The log-only sample 9 does not count, so the maximum is 5.
            Assert.Equal(5, project.GetMaxLumberSampleId());

            // Row objects from the earlier read still identify their rows after other changes.
            project.MarkMeasurementAsDeleted(rows.Single(r => r.SampleId == 5));

            Assert.Equal(new[] { 3 }, project.ReadMeasurements(false).Select(m => m.SampleId));
            // Deleting only sets a flag: the row stays in the full read, in its place.
            Assert.Equal(new[] { false, true, false }, project.ReadMeasurements(true).Select(m => m.IsDeleted));
            Assert.Equal(3, project.GetMaxLumberSampleId());
            Assert.True(project.HasVisibleMeasurements());

            project.MarkMeasurementAsDeleted(rows.Single(r => r.SampleId == 3));

            Assert.False(project.HasVisibleMeasurements());
            // With no visible rows left, the maximum is null rather than 0.
            Assert.Null(project.GetMaxLumberSampleId());
        }

        [Fact]
        public void AddMeasurement_RejectsSharedSettingsAndASecondInsert()
        {
            using var project = OpenNewProject();
            var audio = project.AddAudioSample(48000, new float[] { 0.5f });
            // The mass bytes are null here. This row is refused only because its settings are the
            // shared AppSettings.Current.
            var shared = new MeasurementVM(false, false, 1, null, audio, DateTime.UtcNow, AppSettings.Current, AudioPeakDetector.Result.InvalidResult);
            var stored = Store(project, 1);

            Assert.Throws<ArgumentException>(() => project.AddMeasurement(shared, false));
            // A view model that has already been inserted cannot be inserted again.
            Assert.Throws<ArgumentException>(() => project.AddMeasurement(stored, false));
        }

        [Theory]
        [InlineData(1, 48000, 3)] // unknown format
        [InlineData(0, 0, 3)] // no sample rate
        [InlineData(0, 48000, 0)] // no samples
        public void AudioSampleToStream_RejectsWhatCannotBeReadBack(int format, int sampleRate, int sampleCount)
        {
            // Each case is refused when the blob is written, so nothing that Parse could not read
            // back is ever stored.
            Assert.ThrowsAny<ArgumentException>(() => DbAudioSamples.AudioSample.ToStream(format, sampleRate, new float[sampleCount]));
        }

        [Fact]
        public void AudioSampleRead_RejectsUnknownFormatAndUnknownId()
        {
            using var stream = DbAudioSamples.AudioSample.ToStream(0, 48000, new[] { 0.25f, -1f });
            // A blob written as format 0 but parsed as format 1 is refused.
            Assert.Throws<ArgumentException>(() => DbAudioSamples.AudioSample.Parse(1, stream, 1));

            // An in-memory SQLite database tests DbAudioSamples without a project file. The table
            // must be created before Add.
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            var db = new DbAudioSamples(connection);
            db.CreateTableIfMissing();
            db.Add(48000, new[] { 0.25f, -1f }, out var sample);
            Assert.Equal(new[] { 0.25f, -1f }, db.Read(sample.DatabaseId).Samples);
            // The next id was never added, so Read throws KeyNotFoundException rather than
            // returning null.
            Assert.Throws<KeyNotFoundException>(() => db.Read(sample.DatabaseId + 1));
        }
    }
}
