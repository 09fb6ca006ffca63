/*
 * Tests AppSettings in several areas: saving to and loading from settings.json in the per-user
 * folder, and parsing JSON with fallbacks for missing, null and refused values. They also cover
 * the range rules of its setters, JSON doubles that keep every bit in any culture, the settings
 * dialog's OK check, and the parsing and formatting of sample entries. AppSettings.Current is
 * shared by every test in the process. Tests that change it therefore restore the defaults in
 * finally, by deleting the file and loading again. The static constructor runs TestEnv.Init first,
 * so the per-user folder is a temporary one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PortableLumberGrader.Model;
using PortableLumberGrader.ViewModel;
using Xunit;

namespace PortableLumberGrader.Tests
{
    public class SettingsTests
    {
        static SettingsTests() => TestEnv.Init();

        private static string SettingsFile => Path.Combine(AppSettings.SettingsDirPath, "settings.json");

        /// <summary>Gives AppSettings.Current its defaults back: a load without a file.</summary>
        private static void ResetCurrentSettings()
        {
            // File.Delete does not throw when the file is missing, so a reset is fine after a test
            // that never saved.
            File.Delete(SettingsFile);
            AppSettings.TryLoadCurrentSettings();
        }

        [Fact]
        public void SettingsPersist_SavedValuesComeBackOnLoad_AndOnlyMeasurementsKeepDimensions()
        {
            var current = AppSettings.Current;
            string project = Path.Combine(TestEnv.NewTempDir(), "recent.fplg");
            File.WriteAllText(project, "");
            try
            {
                current.TriggerLevelDB = -12;
                current.MinimumSNR_dB = 25;
                current.IsConiferous = false;
                current.AddOrUpdateRecentProjectPath(project);
                // A length is set on the shared settings too, but it is not kept: after the load
                // it reads null.
                current.LengthCM = 400;
                Assert.True(current.HasChanged);

                AppSettings.TrySaveCurrentSettingsIfChanged();

                Assert.False(current.HasChanged);
                Assert.True(File.Exists(SettingsFile));
                // These changes are never saved, so the load below must overwrite them with the
                // saved -12, 25 and false.
                current.TriggerLevelDB = -3;
                current.MinimumSNR_dB = 40;
                current.IsConiferous = true;

                AppSettings.TryLoadCurrentSettings();

                Assert.Equal(-12, current.TriggerLevelDB);
                Assert.Equal(25, current.MinimumSNR_dB);
                Assert.False(current.IsConiferous);
                Assert.Equal(new[] { project }, current.RecentProjectFilePaths);
                Assert.Null(current.LengthCM);
                Assert.False(current.HasChanged);

                // Only a measurement clone keeps its dimensions. The same JSON read as shared
                // settings gives null length, width and height.
                var measurement = current.CloneForMeasurement();
                measurement.LengthCM = 400;
                measurement.WidthCM = 10;
                measurement.HeightCM = 5;
                string frozen = measurement.ToJsonString(false);
                var thawed = AppSettings.FromJsonString(frozen, isMeasurementSettings: true);
                Assert.Equal(new double?[] { 400, 10, 5 }, new[] { thawed.LengthCM, thawed.WidthCM, thawed.HeightCM });
                Assert.Equal(25, thawed.MinimumSNR_dB);
                var shared = AppSettings.FromJsonString(frozen, isMeasurementSettings: false);
                Assert.Equal(new double?[] { null, null, null }, new[] { shared.LengthCM, shared.WidthCM, shared.HeightCM });
            }
            finally
            {
                ResetCurrentSettings();
            }
        }

        [Fact]
        public void TryLoadCurrentSettings_FromABrokenFile_GivesTheDefaults()
        {
            var current = AppSettings.Current;
            try
            {
                current.MinimumSNR_dB = 30;
                // Truncated JSON cannot be parsed, so the load falls back to the defaults. It
                // keeps neither the 25 in the file nor the 30 set above.
                File.WriteAllText(SettingsFile, "{ \"minimumSNR_dB\": 25, ");

                AppSettings.TryLoadCurrentSettings();

                Assert.Equal(18, current.MinimumSNR_dB);
                Assert.False(current.HasChanged);
            }
            finally
            {
                ResetCurrentSettings();
            }
        }

        [Fact]
        public void CurrentSettings_BeforeAnyLoad_HoldTheSystemLanguage()
        {
            // A second AppDomain with the same setup. The key set below makes TestEnv.Init return
            // without loading settings there, so AppSettings.Current is first touched before any
            // load.
            var domain = AppDomain.CreateDomain("before-load", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData(TestEnv.BeforeLoadDomainKey, true);
                // Runs in the other domain. Only the language name is passed back, through the
                // domain's data slots.
                domain.DoCallBack(ReadLanguageBeforeAnyLoad);
                Assert.NotNull(domain.GetData("language"));
            }
            finally
            {
                // Unloading in finally drops the domain and its own copy of AppSettings, even if
                // the assert fails.
                AppDomain.Unload(domain);
            }
        }

        private static void ReadLanguageBeforeAnyLoad() =>
            AppDomain.CurrentDomain.SetData("language", AppSettings.Current.CurrentLanguage?.Name);

        [Theory]
        [InlineData("{}", "MinimumSNR_dB", 18.0)] // missing key: the default
        [InlineData("{\"minimumSNR_dB\": 0.5}", "MinimumSNR_dB", 18.0)] // refused by the setter: the value before
        [InlineData("{\"ckdr\": null}", "CKDR", 0.0)] // JSON null: the default
        [InlineData("{\"moistureContent_CurrentPercentage\": 31}", "MoistureContent_CurrentPercentage", 12.0)]
        public void FromJsonString_FallsBackForMissingNullAndRefusedValues(string json, string property, double expected)
        {
            // The theory's cases cover each fallback. A refused 0.5 for MinimumSNR_dB and a
            // refused 31 for moisture both leave the defaults, 18 and 12, because those were the
            // values before.
            var settings = AppSettings.FromJsonString(json, isMeasurementSettings: true);

            Assert.Equal(expected, Convert.ToDouble(typeof(AppSettings).GetProperty(property).GetValue(settings)));
        }

        [Fact]
        public void FromJsonString_RejectsADimensionThatIsNotANumber_AndSharedSettingsRejectNullMoisture()
        {
            // A wrong type is not a fallback case: a dimension given as a string throws.
            Assert.ThrowsAny<Exception>(() => AppSettings.FromJsonString("{\"length_cm\": \"long\"}", isMeasurementSettings: true));
            var shared = AppSettings.FromJsonString("{}", isMeasurementSettings: false);
            // The current moisture content may be null only in measurement settings. Shared
            // settings throw on null.
            Assert.Throws<ArgumentNullException>(() => shared.MoistureContent_CurrentPercentage = null);
            var measurement = AppSettings.FromJsonString("{}", isMeasurementSettings: true);
            measurement.MoistureContent_CurrentPercentage = null;
            Assert.Null(measurement.MoistureContent_CurrentPercentage);
        }

        [Theory]
        [InlineData("TriggerLevelDB", 4.0, 0.0)] // positive levels clamp to 0 dB
        [InlineData("LengthCM", 0.0, 400.0)] // not a length: the value before stays
        [InlineData("MoistureContent_CurrentPercentage", 6.9, 12.0)] // below 7 %
        [InlineData("MoistureContent_ServicePercentage", 30.0, 30.0)] // 30 % is the inclusive maximum
        [InlineData("CKDR", 2.1, 0.0)] // above 2
        [InlineData("RangeMaxConiferousDensity_KgPerM3", 1600.0, 1100.0)] // above the deciduous default 1500
        [InlineData("RangeMaxDeciduousMOE_C_GPa", double.NaN, 36.0)]
        [InlineData("SecondaryPeakDetectionFrequencyRange_Percentage", 0.0, 3.0)] // below 0.1 %
        [InlineData("MinimumSNR_dB", 0.5, 18.0)] // below 1 dB
        [InlineData("FFTSearchRange_MaxVelocityMps", 100000.0, 6000.0)] // above 99999 m/s
        public void Setters_KeepTheirRanges(string property, double value, double expected)
        {
            // A length of 400 is loaded first, so the refused 0 has a value before it to keep.
            var settings = AppSettings.FromJsonString("{\"length_cm\": 400}", isMeasurementSettings: true);
            var info = typeof(AppSettings).GetProperty(property);

            // Out-of-range values are either clamped (4 dB becomes 0) or refused, which keeps the
            // prior value (such as the 1100 density or the 36 GPa for NaN).
            info.SetValue(settings, value);

            Assert.Equal(expected, Convert.ToDouble(info.GetValue(settings)));
        }

        [Fact]
        public void JsonHelper_DoublesComeBackBitForBit_InAnyCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German culture writes a decimal comma, so any culture-dependent formatting would
            // break the round trip.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // 0.1 + 0.2 is not 0.3, 1/3 has no short decimal form, and Epsilon, -MaxValue and
                // 1e21 test the extremes. All must come back bit for bit.
                double[] values = { 0.1 + 0.2, 1.0 / 3, double.Epsilon, -double.MaxValue, 1e21 };
                var obj = new JObject(values.Select((v, i) => JsonHelper.JProperty("v" + i, v)));
                // A property built with the plain JProperty constructor rather than JsonHelper
                // must still read back exactly.
                obj.Add(new JProperty("plain", 0.1 + 0.2));
                obj.Add(JsonHelper.JProperty("none", (double?)null));

                var back = JsonHelper.ParseJsonObjectString(JsonHelper.WriteJsonString(obj, indent: true));

                // Comparing the Int64 bits catches differences that a tolerant double comparison
                // would let pass.
                Assert.Equal(values.Select(BitConverter.DoubleToInt64Bits), values.Select((_, i) => BitConverter.DoubleToInt64Bits(back.FindDouble("v" + i).Value)));
                Assert.Equal(BitConverter.DoubleToInt64Bits(0.1 + 0.2), BitConverter.DoubleToInt64Bits(back.FindDouble("plain").Value));
                Assert.Null(back.FindDouble("none"));
            }
            finally
            {
                // The culture is restored in finally, because it is shared by later tests on this
                // thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData(null, null, true)] // the saved settings as they are
        [InlineData("TriggerSuppressionDurationSecString", "2,5", true)] // a decimal comma
        [InlineData("MinSNR_dB_String", "abc", false)] // not a number
        [InlineData("TriggerSuppressionDurationSecString", "10.5", false)] // above 10 s
        [InlineData("FFTSearchRange_MinVelocityMps_String", "6000", false)] // minimum velocity not below the maximum
        [InlineData("AutoIncrementOnGoodSampleCount_String", "1.5", false)] // not a whole number
        public void SettingsDialog_OkIsEnabledOnlyForValidEntries(string property, string text, bool isEnabled)
        {
            var vm = new SettingsViewModel();
            if (property != null)
            {
                // A bad entry throws after it is stored, for the binding's validation.
                try
                {
                    // Reflection wraps a setter's exception in TargetInvocationException. Catching
                    // it leaves the bad text in the view model, where OK must then be disabled.
                    typeof(SettingsViewModel).GetProperty(property).SetValue(vm, text);
                }
                catch (TargetInvocationException)
                {
                }
            }

            Assert.Equal(isEnabled, vm.OKCommand.CanExecute(null));
        }

        [Theory]
        [InlineData("2,5", 2.5)] // a decimal comma
        [InlineData("1200", 1200.0)] // the inclusive maximum
        [InlineData("0.5", null)] // below 1 cm
        [InlineData("1200.5", null)]
        [InlineData("abc", null)]
        public void SampleEntry_ParsesADecimalComma_AndRejectsOutOfRangeValues(string text, double? expected)
        {
            // The accepted range is 1 to 1200 inclusive, and a comma counts as the decimal point:
            // "2,5" gives 2.5.
            Assert.Equal(expected != null, LumberSampleViewModel.TryParseDouble(text, out double parsed));
            if (expected == null)
            {
                // ParseDouble throws on exactly the inputs that TryParseDouble refuses.
                Assert.ThrowsAny<Exception>(() => LumberSampleViewModel.ParseDouble(text));
            }
            else
            {
                Assert.Equal(expected.Value, parsed);
                Assert.Equal(expected.Value, LumberSampleViewModel.ParseDouble(text));
            }
        }

        [Theory]
        [InlineData(1.25, 1, false, "1.3")] // a midpoint rounds away from zero
        [InlineData(3.0, 2, true, "3.00")] // forced decimals
        [InlineData(3.0, 2, false, "3")]
        [InlineData(1234.5678, null, false, "1234.5678")] // no maximum: general format
        [InlineData(null, 1, false, null)]
        public void SampleEntry_ToStringRoundsAsDocumented(double? value, int? maxDecimals, bool forceShowDecimals, string expected)
        {
            // A null value gives null. 1.25 rounded to one decimal gives 1.3, not 1.2.
            Assert.Equal(expected, LumberSampleViewModel.ToString(value, maxDecimals, forceShowDecimals));
        }
    }
}
