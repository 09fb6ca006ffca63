using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using PortableLumberGrader.Model;

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler recognises it by name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace PortableLumberGrader.Tests
{
    /// <summary>
    /// Points the per-user folder (LocalApplicationData, which Mono takes from XDG_DATA_HOME) at a
    /// fresh temporary folder before AppSettings is first touched, so no test writes into the real
    /// profile.
    /// </summary>
    internal static class TestEnv
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "plg-tests-" + Guid.NewGuid().ToString("N"));

        private static bool isInitialized;

        /// <summary>Set on a domain that a test makes to see the settings before any load; Init leaves such a domain alone.</summary>
        internal const string BeforeLoadDomainKey = "plg-before-load";

        /// <summary>Runs once, from the module initializer and again (doing nothing) from each test class.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            if (isInitialized || AppDomain.CurrentDomain.GetData(BeforeLoadDomainKey) != null)
                return;
            isInitialized = true;
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            if (!AppSettings.SettingsDirPath.StartsWith(Root, StringComparison.Ordinal))
                throw new InvalidOperationException("The per-user folder is not the test folder: " + AppSettings.SettingsDirPath);
            // As MainWindow does first on start.
            AppSettings.TryLoadCurrentSettings();
        }

        internal static string NewTempDir()
        {
            var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A tap as MainWindow captures it for a board: 0.847 ms per cm of length at 48 kHz, a
        /// decaying tone that starts a tenth into the window, plus a little noise.
        /// </summary>
        internal static float[] Tap(double lengthCm, double frequencyHz, double secondFrequencyHz = 0, double secondAmplitude = 0, double noise = 0.001, int sampleRate = 48000)
        {
            var random = new Random(7);
            var samples = new float[(int)Math.Ceiling(0.847 * lengthCm * sampleRate / 1000.0)];
            int onset = samples.Length / 10;
            for (int i = 0; i < samples.Length; i++)
            {
                double v = noise * (random.NextDouble() * 2 - 1);
                if (i >= onset)
                {
                    double t = (double)(i - onset) / sampleRate;
                    double envelope = 0.5 * Math.Exp(-t / 0.06);
                    v += envelope * (Math.Sin(2 * Math.PI * frequencyHz * t) + secondAmplitude * Math.Sin(2 * Math.PI * secondFrequencyHz * t));
                }
                samples[i] = (float)v;
            }
            return samples;
        }

        /// <summary>A frame as the Rinstrum scale sends it: STX, sign, spaces, number, unit letter, ETX.</summary>
        internal static string Frame(double kg) =>
            "\x02" + (kg < 0 ? "-" : " ") + Math.Abs(kg).ToString("0.00", CultureInfo.InvariantCulture).PadLeft(8) + "K\x03";

        internal static byte[] Bytes(string s) => s.Select(c => (byte)c).ToArray();

        /// <summary>Frozen settings of one measurement, as MainWindow makes them from the shared settings.</summary>
        internal static AppSettings MeasurementSettings(double? lengthCm = 400, double? widthCm = 10, double? heightCm = 5, bool isConiferous = true, bool isHalfWeight = false)
        {
            var s = AppSettings.Current.CloneForMeasurement();
            s.IsConiferous = isConiferous;
            s.IsHalfWeight = isHalfWeight;
            s.LengthCM = lengthCm;
            s.WidthCM = widthCm;
            s.HeightCM = heightCm;
            s.MoistureContent_CurrentPercentage = 12;
            s.MoistureContent_ServicePercentage = 12;
            s.CKDR = 0;
            return s;
        }

        /// <summary>The repository root: the first folder above the test assembly holding src/PortableLumberGrader.csproj.</summary>
        internal static string RepoRoot()
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location)!);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "PortableLumberGrader.csproj")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("Repository root not found.");
        }
    }
}
