/*
 * Checks board grading end to end: the MeasurementVM's density, velocity, static MoE and strength
 * class from a tap and a scale frame; how a missing input or an out-of-range value puts a row out
 * of grade; the mass taken from scale bytes and the copy of those bytes into the project's SQLite
 * file; the scale frame parser; and the class bands and MoE formulas. Several tests open a project
 * through ProjectTests.OpenNewProject and take their settings from TestEnv. DatabaseHolds then
 * checks the written file by scanning every table directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using PortableLumberGrader.ViewModel;
using UnitsNet;
using Xunit;
using static PortableLumberGrader.ViewModel.MeasurementsTableViewModel;

namespace PortableLumberGrader.Tests
{
    public class GradingTests
    {
        static GradingTests() => TestEnv.Init();

        [Fact]
        public void Grade_StoredTapWithMassAndDimensions_GivesDensityVelocityStaticMoeAndClass()
        {
            // The using declaration disposes the project when the test ends.
            using var project = ProjectTests.OpenNewProject();
            // 9.1 kg in 4.00 x 0.10 x 0.05 m is 455 kg/m³; 600 Hz over twice 4 m is 4800 m/s.
            var audio = project.AddAudioSample(48000, TestEnv.Tap(400, 600));
            // The mass reaches the view model as the raw bytes of a scale frame, the same form in
            // which scale data is stored.
            project.AddMeasurement(new MeasurementVM(false, false, 1, TestEnv.Bytes(TestEnv.Frame(9.1)), audio, DateTime.UtcNow,
                TestEnv.MeasurementSettings(), AudioPeakDetector.Result.InvalidResult), false);

            // Read back, the row finds its frequency again from the stored tap.
            var vm = Assert.Single(project.ReadMeasurements(false));

            // The bin width comes from the spacing of the recomputed spectrum.
            double bin = vm.FftResult.Freq[1] - vm.FftResult.Freq[0];
            Assert.Equal(455, vm.Density.Value.KilogramsPerCubicMeter, 3);
            // Velocity is 2 × length × frequency, so on this 4 m board a one-bin frequency error
            // shifts it by 8 × bin; the range therefore allows one bin of error.
            Assert.InRange(vm.Velocity.Value.MetersPerSecond, 4800 - 8 * bin, 4800 + 8 * bin);
            // Equal moisture and no CKDR: static = 0.819 * rho * v^2 + 1.158 GPa, about 9.74 GPa.
            double v = vm.Velocity.Value.MetersPerSecond;
            // The measured v is used rather than 4800, so this check holds whatever small peak
            // error there is; it compares to 3 decimal places of GPa.
            Assert.Equal(0.819 * 455 * v * v / 1e9 + 1.158, vm.StaticMoE.Value.Gigapascals, 3);
            Assert.False(vm.IsOutOfGradeOrInvalid);
            // MoE class C20 is weaker than density class C50.
            Assert.Equal("C20", vm.ClassificationName);
        }

        [Theory]
        [InlineData(null, 9.1, true)] // no width
        [InlineData(10.0, 0.0, true)] // no mass from the scale
        [InlineData(10.0, 5.0, false)] // 250 kg/m³: below C14
        public void Grade_WithAMissingDimensionOrMassOrOutOfRange_IsOutOfGradeOrInvalid(double? widthCm, double massKg, bool hasInvalidParameters)
        {
            // This AudioSample is built directly with id 1 and is not stored in any project.
            var audio = new DbAudioSamples.AudioSample(1, 48000, TestEnv.Tap(400, 600));
            // A mass of zero stands for no scale reading and is passed as an empty byte array.
            byte[] massBytes = massKg > 0 ? TestEnv.Bytes(TestEnv.Frame(massKg)) : Array.Empty<byte>();

            var vm = new MeasurementVM(false, false, 1, massBytes, audio, DateTime.UtcNow, TestEnv.MeasurementSettings(widthCm: widthCm), null);

            // Only a missing width or a missing mass sets HasInvalidParameters; the 250 kg/m³
            // board has every input and is still out of grade.
            Assert.Equal(hasInvalidParameters, vm.HasInvalidParameters);
            Assert.True(vm.IsOutOfGradeOrInvalid);
            Assert.False(vm.IsClassificationValid);
            Assert.Equal(Translations.Get("MeasurementsTableView", "outOfGradeClass"), vm.ClassificationName);
        }

        [Fact]
        public void Weigh_HalfWeightDoublesTheMass_AndTheScaleBytesReachTheProjectFile()
        {
            byte[] frame = TestEnv.Bytes(TestEnv.Frame(4.55));
            var audio = new DbAudioSamples.AudioSample(1, 48000, new[] { 0f });
            // The local function keeps the frame and the audio shared, so the two calls differ
            // only in the half-weight setting.
            MeasurementVM Weigh(bool isHalfWeight) => new MeasurementVM(false, false, 1, frame, audio, DateTime.UtcNow,
                TestEnv.MeasurementSettings(isHalfWeight: isHalfWeight), AudioPeakDetector.Result.InvalidResult);
            Assert.Equal(4.55, Weigh(false).Mass.Value.Kilograms, 5);
            // With half-weight on, the same 4.55 kg frame gives 9.1 kg.
            Assert.Equal(9.1, Weigh(true).Mass.Value.Kilograms, 5);

            using var project = ProjectTests.OpenNewProject();
            // Two bytes on each side wrap the frame, so offset 2 with length frame.Length selects
            // exactly the frame.
            byte[] buffer = TestEnv.Bytes("ab").Concat(frame).Concat(TestEnv.Bytes("cd")).ToArray();
            project.EnqueueSerialDataCopy("COM3", buffer, 2, frame.Length, DateTime.UtcNow);
            // The serial thread reuses its buffer at once.
            Array.Clear(buffer, 0, buffer.Length);
            // The database write happens after the clear, so the frame can be found only if the
            // enqueue call took its own copy of the bytes.
            project.AppendEnqueuedSerialDataToDatabase(false);

            Assert.True(DatabaseHolds(project.StreamingDbFilePath, frame));
        }

        /// <summary>Whether any cell of any table in the SQLite file holds the bytes.</summary>
        private static bool DatabaseHolds(string path, byte[] bytes)
        {
            // The read-only mode means the check cannot change the file. With pooling off, no
            // pooled connection keeps the file open after the using ends.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            connection.Open();
            var tables = new List<string>();
            using (var cmd = connection.CreateCommand())
            {
                // sqlite_master lists every table in the file by name.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    tables.Add(reader.GetString(0));
            }
            foreach (var table in tables)
            {
                using var cmd = connection.CreateCommand();
                // Doubling any double quote keeps the table name valid as a quoted SQLite
                // identifier.
                cmd.CommandText = "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\";";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Only BLOB cells (byte[]) are searched, and the bytes are compared at
                        // every start offset; a match in any row of any table ends the scan with
                        // true.
                        if (reader.GetValue(i) is byte[] cell &&
                            Enumerable.Range(0, cell.Length - bytes.Length + 1).Any(start => cell.Skip(start).Take(bytes.Length).SequenceEqual(bytes)))
                            return true;
                    }
                }
            }
            return false;
        }

        [Theory]
        [InlineData(new[] { "\x02      12.5", "0K\x03" }, "\x02      12.50K\x03", 12.5)] // a frame split across chunks
        [InlineData(new[] { "\x02-    3.25K\x03" }, "\x02-    3.25K\x03", -3.25)] // negative sign
        [InlineData(new[] { "no\x02 ise\x03", "\x02    1.00K\x03\x02    2.00K\x03\x02  " }, "\x02    2.00K\x03", 2.0)] // noise, then the newest complete frame
        public void RinstrumParser_GivesTheNewestCompleteFrame_AndDropsWhatCameBefore(string[] chunks, string expectedFrame, double expectedKg)
        {
            var parser = new RinstrumParser();
            // Every chunk except the last must leave no complete frame, so TryParse returns false
            // after each one.
            foreach (var chunk in chunks.Take(chunks.Length - 1))
            {
                parser.Append(TestEnv.Bytes(chunk));
                Assert.False(parser.TryParse(out _, out _, out _));
            }
            parser.Append(TestEnv.Bytes(chunks.Last()));

            // After the last chunk, TryParse returns the newest complete frame. In the third row
            // the 1.00 frame is passed over for 2.00, and the trailing "\x02  " is not yet a
            // frame.
            Assert.True(parser.TryParse(out Mass mass, out byte[] rawBytes, out _));
            Assert.Equal(expectedKg, mass.Kilograms, 5);
            Assert.Equal(TestEnv.Bytes(expectedFrame), rawBytes);
            // A second call returns false, because the returned frame and everything before it
            // were consumed.
            Assert.False(parser.TryParse(out _, out _, out _));
        }

        [Theory]
        [InlineData(true, 11.2, 335, "C24", "C20", "C20")] // the final class is the weaker one
        [InlineData(true, 9.6, 420, "C20", "C45", "C20")]
        [InlineData(true, 7.0, 289.9, "C14", "-inf", "-inf")] // lowest edge is in grade; under range is weaker than every class
        [InlineData(true, 25.1, 335, "+inf", "C20", "C20")] // over range is stronger than every class
        [InlineData(true, 25.1, 1100, "+inf", "+inf", "+inf")] // above the settings' maxima of 25 GPa and 1100 kg/m³
        [InlineData(false, 12.5, 600, "D35", "D45", "D35")]
        [InlineData(false, 9.4, 1501, "-inf", "+inf", "-inf")]
        public void Classify_BandsSentinelsAndFinalClass(bool isConiferous, double moeGPa, double density, string moeClass, string densityClass, string finalClass)
        {
            // An empty JSON object gives the default measurement settings, and the band limits in
            // the rows depend on those defaults.
            var settings = AppSettings.FromJsonString("{}", isMeasurementSettings: true);
            settings.IsConiferous = isConiferous;

            // Taking the first row: 11.2 GPa is C24 and 335 kg/m³ is C20, so the weaker class,
            // C20, is the final one.
            Classification.Classify(moeGPa, density, settings, out var moe, out var den, out var final);

            Assert.Equal(new[] { moeClass, densityClass, finalClass }, new[] { moe.Name, den.Name, final.Name });
        }

        [Theory]
        [InlineData("")]
        [InlineData("density")]
        [InlineData("length")]
        [InlineData("frequency")]
        [InlineData("currentMoisture")]
        [InlineData("serviceMoisture")]
        [InlineData("ckdr")]
        public void CalculateMoe_GivesEachOutputOnlyWhenItsInputsArePresent(string missing)
        {
            // The inputs are 450 kg/m³, 4 m, 600 Hz, moisture values of 18 and 12, and a CKDR of
            // 0.5; each row nulls out the input it names.
            ResultsViewModel.CalculateMOE(
                missing == "density" ? null : Density.FromKilogramsPerCubicMeter(450),
                missing == "length" ? null : Length.FromMeters(4),
                missing == "frequency" ? null : Frequency.FromHertz(600),
                missing == "currentMoisture" ? null : 18,
                missing == "serviceMoisture" ? null : 12,
                missing == "ckdr" ? null : 0.5,
                out var dynamicMoe, out var staticMoe, out var velocity);

            // Velocity and dynamic MoE need only density, length and frequency, while static MoE
            // needs all six inputs, so only the "" row has it.
            bool hasDynamic = missing is not ("density" or "length" or "frequency");
            Assert.Equal(hasDynamic, velocity.HasValue);
            Assert.Equal(hasDynamic, dynamicMoe.HasValue);
            Assert.Equal(missing == "", staticMoe.HasValue);
            if (hasDynamic)
            {
                // 2 × 4 m × 600 Hz = 4800 m/s, and 450 × 4800² = 10.368e9 Pa.
                Assert.Equal(4800, velocity.Value.MetersPerSecond, 6);
                Assert.Equal(10.368, dynamicMoe.Value.Gigapascals, 6);
            }
            // Moisture factor 1 - (12 - 18) / 50 = 1.12: 10.368 * 1.12 * 0.819 + 1.158 - 1.981 * 0.5.
            if (staticMoe.HasValue)
                Assert.Equal(9.67785904, staticMoe.Value.Gigapascals, 6);
        }
    }
}
