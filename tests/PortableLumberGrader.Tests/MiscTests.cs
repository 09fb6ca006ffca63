/*
 * Checks application-wide services: the OS lock and the inter-process messages that keep the
 * program to one running copy, error report zips built from the logs and from an exception,
 * language switching, and a scan that confirms every translation key used by the source and the
 * XAML views exists in each supported language. The key scan reads the src folder with regular
 * expressions. CallArguments splits out the arguments of each matching call, and Resolve turns
 * each argument into the texts it can take. A XAML pass then adds the names of label elements
 * whose text is not set in some other way. Missing keys are reported per language, together with
 * the file that uses each one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using PortableLumberGrader.Model;
using Xunit;
using Zennorio.Log;

namespace PortableLumberGrader.Tests
{
    public class MiscTests
    {
        static MiscTests() => TestEnv.Init();

        [Fact]
        public void OneRunningCopy_ASecondLockIsRefusedWhileTheFirstHoldsIt()
        {
            // A new GUID on every run keeps the lock name apart from any running copy of the
            // program and from other runs.
            string id = "PortableLumberGrader-test-" + Guid.NewGuid().ToString("N");
            bool? whileHeld = null, afterRelease = null;
            using var refused = new ManualResetEventSlim();
            using var released = new ManualResetEventSlim();
            using var first = new OSLock(id);
            Assert.True(first.AcquireWithoutWait());

            // The second copy runs on its own thread: a mutex is re-entrant on the thread that owns it.
            var secondCopy = new Thread(() =>
            {
                using var second = new OSLock(id);
                // This attempt is made while the first lock is still held, so it must fail.
                whileHeld = second.AcquireWithoutWait();
                // Setting refused lets the main thread go on, and this thread then waits until the
                // first lock has been released.
                refused.Set();
                released.Wait();
                afterRelease = second.AcquireWithoutWait();
            });
            secondCopy.Start();
            // The 10-second limits make a hang fail the test instead of blocking it.
            Assert.True(refused.Wait(TimeSpan.FromSeconds(10)));
            // The first lock is released before released is signalled, so the second attempt must
            // succeed.
            first.Release();
            released.Set();
            Assert.True(secondCopy.Join(TimeSpan.FromSeconds(10)));

            Assert.False(whileHeld);
            Assert.True(afterRelease);
            // An id that is empty or holds a backslash would not name one mutex.
            Assert.Throws<ArgumentException>(() => new OSLock(""));
            Assert.Throws<ArgumentException>(() => new OSLock(@"a\b"));
        }

        [Fact]
        public void OneRunningCopy_AMessageReachesTheListenerOfItsChannelOnly()
        {
            // A unique channel name keeps other listeners of the same channel out of the test.
            string channel = "PortableLumberGrader-test-" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<string>();
            var misdelivered = new ConcurrentQueue<string>();
            new InterProcessComm.Receiver(channel).MessageReceived += message => received.Add(message);
            // This receiver listens on a neighbouring channel name, to catch any message that
            // leaks across channels.
            new InterProcessComm.Receiver(channel + "-other").MessageReceived += message => misdelivered.Enqueue(message);

            new InterProcessComm.Sender(channel).Send("/home/user/boards.fplg");

            Assert.True(received.TryTake(out var delivered, TimeSpan.FromSeconds(10)));
            Assert.Equal("/home/user/boards.fplg", delivered);
            // The half-second wait gives a misdelivered message time to arrive before the empty
            // check.
            Thread.Sleep(500);
            Assert.Empty(misdelivered);
        }

        [Fact]
        public void ErrorReport_FromLogsAndFromAnException_AreSavedAsZipsWithTheLogsAndTheExceptionText()
        {
            // As MainWindow.InitFLog sets it up.
            FLog.DirPath = Path.GetFullPath(Path.Combine(AppSettings.SettingsDirPath, "logs"));
            FLog.FileNamePrefix = "plglog_";
            // A known entry lets the test check the zips for the log contents.
            FLog.Debug("error report test entry");
            string dir = PlgErrorReport.ErrorReportsDirPath;
            // Zips that exist before the test are recorded, so only the two new ones are examined.
            string[] before = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.zip") : new string[0];

            Assert.True(PlgErrorReport.FromLogs().TrySave());
            Assert.True(PlgErrorReport.FromException(new InvalidOperationException("Scale frame 4711 unreadable")).TrySave());

            var reports = Directory.GetFiles(dir, "*.zip").Except(before).Select(ReadZip).ToArray();
            Assert.Equal(2, reports.Length);
            // Each report must hold an entry under logs/ that contains the test entry.
            Assert.All(reports, entries => Assert.Contains(entries, e => e.Name.StartsWith("logs/") && e.Text.Contains("error report test entry")));
            // Exactly one report holds the exception message, and it must be the one made by
            // FromException.
            Assert.Single(reports, entries => entries.Any(e => e.Text.Contains("Scale frame 4711 unreadable")));

            static (string Name, string Text)[] ReadZip(string path)
            {
                // ReadZip reads each entry to the end as text and returns it with the entry's full
                // path.
                using var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read);
                return zip.Entries.Select(e =>
                {
                    using var reader = new StreamReader(e.Open());
                    return (e.FullName, reader.ReadToEnd());
                }).ToArray();
            }
        }

        [Fact]
        public void Language_ChangeLanguageTo_SwitchesTheTextsGetReturns()
        {
            var languages = Translations.AllTranslations.SupportedLanguages;
            Assert.True(languages.Count >= 2, "translations.csv needs English and one more language.");
            (string Category, string Key)[] keys = { ("MainWindow", "openFileMenuItem"), ("LumberSampleView", "coniferousRadioButton"), (null, "Error") };
            // The current language is shared state, so it is saved here and restored in finally;
            // other tests then keep their language.
            var original = AppSettings.Current.CurrentLanguage;
            try
            {
                var texts = languages.Take(2).Select(language =>
                {
                    Translations.ChangeLanguageTo(language);
                    Assert.Equal(language.Name, AppSettings.Current.CurrentLanguage.Name);
                    var dict = Translations.AllTranslations.GetDict(language, false);
                    var got = keys.Select(k => k.Category == null ? Translations.Get(k.Key) : Translations.Get(k.Category, k.Key)).ToArray();
                    // After each switch, Get must return exactly what that language's own
                    // dictionary holds for each key.
                    Assert.Equal(keys.Select(k => dict[k.Category, k.Key, true]), got);
                    return got;
                }).ToArray();

                // The two languages must give different text arrays, or the switch would not be
                // visible.
                Assert.NotEqual(texts[0], texts[1]);

                // The Language menu names each language; the two names differ, and neither is the invariant culture's.
                var names = languages.Take(2).Select(language => new ViewModel.MainViewModel.LanguageVM(language).DisplayName).ToArray();
                Assert.NotEqual(names[0], names[1]);
                Assert.DoesNotContain(new ViewModel.MainViewModel.LanguageVM(System.Globalization.CultureInfo.InvariantCulture).DisplayName, names);
            }
            finally
            {
                AppSettings.Current.CurrentLanguage = original;
            }
        }

        [Fact]
        public void Language_EveryKeyTheCodeAndViewsUseIsInTranslationsCsv()
        {
            string src = Path.Combine(TestEnv.RepoRoot(), "src");
            // Files under obj and bin are build outputs, so they are left out of the scan.
            var sources = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar) && !f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar))
                .ToDictionary(f => f, File.ReadAllText);
            var used = new List<(string Category, string Key, string Where)>();

            foreach (var source in sources)
            {
                string origin = Path.GetFileName(source.Key);
                // Translations.Get(category, key) and Translations.Get(key).
                foreach (var args in CallArguments(source.Value, @"\bTranslations\.Get\("))
                {
                    // Each argument resolves to a set of possible texts, and a pair counts for
                    // every combination of category and key, so a key written as c ? "X" : "Y"
                    // adds two keys. Calls with an argument that cannot be resolved are skipped.
                    var resolved = args.Select(Resolve).ToArray();
                    if (resolved.Length == 2 && resolved.All(r => r != null))
                        used.AddRange(from c in resolved[0] from k in resolved[1] select (c, k, origin));
                    else if (resolved.Length == 1 && resolved[0] != null)
                        used.AddRange(resolved[0].Select(k => ((string)null, k, origin)));
                }
                // Status keys go to Translations.Get through the status label, without a category unless one is given.
                foreach (var args in CallArguments(source.Value, @"\bSetStatus_(?:BeginInvokeIfRequired|CallFromUI)\("))
                {
                    var resolved = args.Select(Resolve).ToArray();
                    // With two arguments the first is a key without a category; with three, the
                    // first two are the category and the key.
                    if (resolved.Length == 2 && resolved[0] != null)
                        used.AddRange(resolved[0].Select(k => ((string)null, k, origin)));
                    else if (resolved.Length == 3 && resolved[0] != null && resolved[1] != null)
                        used.AddRange(from c in resolved[0] from k in resolved[1] select (c, k, origin));
                }
                // ResultsViewModel's grade errors: ToErrorMsg(isUnderrange, errorKey, ...) looks up ("ResultsView", errorKey).
                foreach (var args in CallArguments(source.Value, @"\bToErrorMsg\("))
                {
                    // Only the second argument is read, because it is the error key.
                    if (args.Length > 1 && Resolve(args[1]) is string[] keys)
                        used.AddRange(keys.Select(k => ("ResultsView", k, origin)));
                }
            }

            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            string[] labelTypes = { "Window", "Label", "TextBlock", "MenuItem", "Button", "CheckBox", "RadioButton", "TabItem", "GroupBox" };
            string[] labelProperties = { "Content", "Text", "Header", "Title" };
            // GetFiles without a search option looks only at the top level of the View folder, not
            // its subfolders.
            foreach (var file in Directory.GetFiles(Path.Combine(src, "View"), "*.xaml"))
            {
                var root = XDocument.Load(file).Root;
                // The category is the last segment of the x:Class name; a file without x:Class is
                // skipped.
                string view = ((string)root.Attribute(x + "Class"))?.Split('.').Last();
                if (view == null)
                    continue;
                foreach (var element in root.DescendantsAndSelf())
                {
                    // The key is the element's x:Name or its plain Name.
                    string name = (string)element.Attribute(x + "Name") ?? (string)element.Attribute("Name");
                    string type = element.Name.LocalName;
                    // Only named elements count, and only when their type is in labelTypes or is a
                    // DataGrid…Column.
                    if (name == null || !(labelTypes.Contains(type) || (type.StartsWith("DataGrid") && type.EndsWith("Column"))))
                        continue;
                    // Not a label: its text is bound or given as child content, or it is a TextBlock or
                    // CheckBox that the code drives (a text written by code, a box toggled by its own label).
                    if (labelProperties.Any(p => ((string)element.Attribute(p))?.TrimStart().StartsWith("{") == true) ||
                        element.Elements().Any(child => !child.Name.LocalName.Contains(".")) ||
                        ((type == "TextBlock" || type == "CheckBox") && sources.Values.Any(code => Regex.IsMatch(code, @"\b" + name + @"\b"))))
                        continue;
                    // The view name becomes the category, the element name becomes the key, and
                    // the XAML file is recorded as where the key is used.
                    used.Add((view, name, Path.GetFileName(file)));
                }
            }

            // An empty list would let the check pass trivially, so the scan must have found
            // something.
            Assert.NotEmpty(used);
            // Every distinct used key is checked in every supported language, and a null or empty
            // text counts as missing. Each report line gives the language, the category (or
            // "(none)"), the key and the file.
            var missing = (from language in Translations.AllTranslations.SupportedLanguages
                           let dict = Translations.AllTranslations.GetDict(language, false)
                           from u in used.Distinct()
                           where string.IsNullOrEmpty(dict[u.Category, u.Key, true])
                           select $"{language.Name}: {u.Category ?? "(none)"}/{u.Key} ({u.Where})").Distinct().ToArray();
            Assert.Empty(missing);
        }

        /// <summary>The top-level arguments of each call whose opening matches the pattern.</summary>
        private static IEnumerable<string[]> CallArguments(string code, string callPattern)
        {
            // The scan starts right after the match, so callPattern must end with the opening
            // parenthesis.
            foreach (Match match in Regex.Matches(code, callPattern))
            {
                var args = new List<string>();
                // depth counts parentheses nested inside the call, and start marks where the
                // current argument begins.
                int depth = 0, start = match.Index + match.Length;
                bool inString = false, verbatim = false;
                for (int i = start; i < code.Length; i++)
                {
                    char c = code[i];
                    if (inString)
                    {
                        // In a regular string a backslash skips the next character, so \" does not
                        // end the string; in a verbatim string a doubled quote is skipped instead.
                        if (c == '\\' && !verbatim)
                            i++;
                        else if (c == '"' && verbatim && i + 1 < code.Length && code[i + 1] == '"')
                            i++;
                        else if (c == '"')
                            inString = false;
                    }
                    else if (c == '"')
                    {
                        inString = true;
                        // A quote directly after @ starts a verbatim string.
                        verbatim = i > 0 && code[i - 1] == '@';
                    }
                    else if (c == '(')
                        depth++;
                    else if (c == ')' && depth-- == 0 || c == ',' && depth == 0)
                    {
                        // At depth zero, a comma or the call's closing parenthesis ends an
                        // argument, and any other ) only lowers depth. For Get("A", nameof(B.c))
                        // the arguments are "A" in quotes and nameof(B.c).
                        args.Add(code.Substring(start, i - start).Trim());
                        start = i + 1;
                        if (c == ')')
                            break;
                    }
                }
                // Skips declarations such as "string? category, string key".
                if (!(args.Count == 1 && args[0].Length == 0) && !args.Any(a => Regex.IsMatch(a, @"^\w+\??\s+\w+$")))
                    yield return args.ToArray();
            }
        }

        /// <summary>
        /// The texts an argument can take: a string literal (also verbatim), nameof(X) or nameof(X.y),
        /// or a conditional between those. Null when the argument is computed.
        /// </summary>
        private static string[] Resolve(string arg)
        {
            // The pattern matches a whole string literal, verbatim or not, and the group holds its
            // body without the quotes. Doubled quotes become single ones; other escapes stay as
            // written.
            var literal = Regex.Match(arg, @"^@?""((?:[^""\\]|\\.|"""")*)""$");
            if (literal.Success)
                return new[] { literal.Groups[1].Value.Replace("\"\"", "\"") };
            // nameof keeps only the last identifier, so nameof(X.y) gives "y".
            var nameOf = Regex.Match(arg, @"^nameof\(\s*(?:[\w.]+\.)?(\w+)\s*\)$");
            if (nameOf.Success)
                return new[] { nameOf.Groups[1].Value };
            // A conditional c ? a : b resolves both branches recursively, so ok ? "a" : "b" gives
            // ["a", "b"]; if either branch cannot be resolved, the result is null.
            var conditional = Regex.Match(arg, @"^[^?]+\?\s*(.+?)\s*:\s*(.+)$");
            if (conditional.Success && Resolve(conditional.Groups[1].Value) is string[] a && Resolve(conditional.Groups[2].Value) is string[] b)
                return a.Concat(b).ToArray();
            // Anything else is computed, and callers skip it.
            return null;
        }
    }
}
