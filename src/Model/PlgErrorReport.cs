/*
 * Builds crash and diagnostic reports by collecting the log directory's files, an in-memory log
 * dump and, for exceptions, the open project's working database into a report builder. The report
 * is then saved under the settings directory and optionally sent. FromException and FromLogs build
 * and fill a report on the calling thread. BeginHandleUsingErrorReportWindow runs FromException on
 * the thread pool and hands the report to an optional callback. It then queues a dialog on the UI
 * thread, and the user's answer chooses between save-and-send and save-only, with file logging
 * switched off during either. Failures while assembling or saving are logged or recorded inside
 * the report and turned into null or false results.
 */
using Zennorio.ErrorReport;
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WPF.Utils;
using PortableLumberGrader.View;
using PortableLumberGrader.ViewModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PortableLumberGrader.Model;

/// <summary>
/// Wraps one report builder. The exception is fixed at construction, and files are added to the
/// builder until the report is saved.
/// </summary>
class PlgErrorReport
{
    /// <summary>
    /// Subfolder of the settings directory that holds saved reports; see ErrorReportsDirPath.
    /// </summary>
    const string ErrorReportDirectoryName = "ErrorReport";
    readonly ErrorReportBuilder errorReportBuilder;

    /// <summary>
    /// Private so that callers go through FromLogs or FromException, which also attach files. The
    /// builder is tagged with the app name, version, a platform string and the settings directory,
    /// and it records the current UI language. exception may be null for a log-only report.
    /// </summary>
    PlgErrorReport(Exception exception)
    {
        this.errorReportBuilder = new ErrorReportBuilder("PortableLumberGrader", AppSettings.CurrentAppVersion, "Desktop", AppSettings.SettingsDirPath, false);
        this.errorReportBuilder.Info.AppLanguage = AppSettings.Current.CurrentLanguage;
        this.errorReportBuilder.Info.Exception = exception;
    }

    /// <summary>
    /// Creates a report without an exception that carries only the logs. It returns null, after
    /// logging, if construction throws; AddLogFiles catches its own errors.
    /// </summary>
    public static PlgErrorReport FromLogs()
    {
        try
        {
            var errorReport = new PlgErrorReport(null);
            errorReport.AddLogFiles();
            return errorReport;
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to create error report!", ex);
            return null;
        }
    }

    /// <summary>
    /// Adds the logs and the current project's database. A null argument throws, unlike every other
    /// failure here, which yields null.
    /// </summary>
    public static PlgErrorReport FromException(Exception exception)
    {
        if (exception == null)
            throw new ArgumentNullException(nameof(exception));

        try
        {
            var errorReport = new PlgErrorReport(exception);
            errorReport.AddLogFiles();
            errorReport.AddCurrentProject();
            return errorReport;
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to create error report!", ex);
            return null;
        }
    }

    /// <summary>
    /// Null for reports made by FromLogs.
    /// </summary>
    public Exception? Exception => this.errorReportBuilder.Info.Exception;
    public bool HasException => this.Exception != null;
    /// <summary>
    /// Null until the dialog has been answered; BeginHandleUsingErrorReportWindow sets it to the
    /// dialog result.
    /// </summary>
    public bool? UserClickedSend
    {
        get { return this.errorReportBuilder.Info.UserClickedSend; }
        set { this.errorReportBuilder.Info.UserClickedSend = value; }
    }

    /// <summary>
    /// Passed straight through to the builder's info; nothing in this class sets it.
    /// </summary>
    internal bool IsSilentReport
    {
        get { return this.errorReportBuilder.Info.IsSilentReport; }
        set { this.errorReportBuilder.Info.IsSilentReport = value; }
    }

    /// <summary>
    /// Null when there is no main window instance or no view model, in which case AddCurrentProject
    /// adds nothing.
    /// </summary>
    private static MainViewModel? GetMainViewModel() => MainWindow.Instance?.VM;

    /// <summary>
    /// Adds the SQLite file the project is actually working on, not the user's saved copy. It goes
    /// under the user-visible file name when there is one, and otherwise keeps its own name at the
    /// zip root. Failures are stored in the report itself instead of being logged.
    /// </summary>
    private void AddCurrentProject()
    {
        try
        {
            ProjectFile? cp = GetMainViewModel()?.CurrentProject;
            string? streamingDbPath = cp?.StreamingDbFilePath;
            if (string.IsNullOrEmpty(streamingDbPath))
                return;

            // Path.GetFileName(null) returns null, so a project without a user-visible path takes
            // the root branch.
            string? projName = Path.GetFileName(cp?.UserVisibleFilePath);
            if (string.IsNullOrEmpty(projName))
                this.errorReportBuilder.AddFileToRoot(streamingDbPath, false);
            else
                this.errorReportBuilder.AddFile(streamingDbPath, projName, false, false);
        }
        catch (Exception ex)
        {
            this.errorReportBuilder.Info.SetErrorReportInternalException(nameof(AddCurrentProject), ex);
        }
    }

    /// <summary>
    /// Copies each file in the top level of the log directory into a logs/ folder of the report. A
    /// case-insensitive .zst (Zstandard) extension check is passed as the last argument. The
    /// in-memory log follows as a CSV text file.
    /// </summary>
    private void AddLogFiles()
    {
        try
        {
            string? logDirPath = FLog.DirPath;
            // Directory.Exists returns false for a null path, so an unset log directory skips all
            // logs.
            if (!Directory.Exists(logDirPath))
                return;

            string[] logFilePaths = Directory.GetFiles(logDirPath, "*", SearchOption.TopDirectoryOnly);
            if (logFilePaths == null || logFilePaths.Length <= 0)
                return;

            foreach (var logFn in logFilePaths)
            {
                bool isZst = logFn.EndsWith(".zst", StringComparison.OrdinalIgnoreCase);
                this.errorReportBuilder.AddFile(logFn, "logs/" + Path.GetFileName(logFn), false, isZst);
            }

            // The in-memory log is packaged only when the flush yields text.
            var memoryLogCsv = FLog.FlushMemoryLogToString(true);
            if (!string.IsNullOrEmpty(memoryLogCsv))
                this.errorReportBuilder.AddTextFile("logs/memory_log.csv", memoryLogCsv, false);
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to add CSV log files!", ex);
        }
    }

    /// <summary>
    /// Saves the report into the report directory and sends it through the shared directory helper.
    /// The result is false when the settings directory is unknown, when the helper reports failure,
    /// or when anything throws. An exception the helper returns alongside its flag is only logged,
    /// and the flag is returned as given.
    /// </summary>
    public async Task<bool> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
    {
        try
        {
            string? ersvDir = ErrorReportsDirPath;
            if (string.IsNullOrEmpty(ersvDir))
                return false;

            var (succ, exc) = await ErrorReportDirectory.TrySaveAndSendAsync(this.errorReportBuilder, ersvDir, cancellationToken, progress);
            if (exc != null)
                FLog.Error("ErrorReportDirectory.TrySaveAndSendAsync returned an exception!", exc);

            return succ;
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to send error report", ex);
            return false;
        }
    }

    /// <summary>
    /// Save without sending, used when the user declines. The saved path is discarded, and the same
    /// false-and-log rules as TrySaveAndSendAsync apply.
    /// </summary>
    public bool TrySave()
    {
        try
        {
            string? ersvDir = ErrorReportsDirPath;
            if (string.IsNullOrEmpty(ersvDir))
                return false;

            var succ = ErrorReportDirectory.TrySave(this.errorReportBuilder, ersvDir, out _, out var exc);
            if (exc != null)
                FLog.Error("ErrorReportDirectory.TrySave returned an exception!", exc);

            return succ;
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to save error report", ex);
            return false;
        }
    }

    /// <summary>
    /// Null when no settings directory is set. Otherwise, for example, a settings path C:\S gives
    /// C:\S\ErrorReport.
    /// </summary>
    public static string? ErrorReportsDirPath
    {
        get
        {
            string? setDir = AppSettings.SettingsDirPath;
            if (string.IsNullOrEmpty(setDir))
                return null;

            return Path.Combine(setDir, ErrorReportDirectoryName);
        }
    }

    /// <summary>
    /// Starts sending reports that were saved without being sent; the directory path may be null
    /// and is passed on as is.
    /// </summary>
    public static void BeginSendUnsentReports()
    {
        ErrorReportDirectory.BeginSendUnsentReports(ErrorReportsDirPath);
    }

    /// <summary>
    /// Fire-and-forget handling of an exception. Because the method is async void, callers cannot
    /// await it, and an exception escaping it would be raised on the synchronization context, so
    /// every step is wrapped in try/catch. file, member and line describe the caller's position; a
    /// null exception does nothing.
    /// </summary>
    internal static async void BeginHandleUsingErrorReportWindow(
        Window? parentWindow,
        Exception? exception,
        Action<PlgErrorReport>? onReportCreated,
        string file,
        string member,
        int line)
    {
        if (exception == null)
            return;

        try
        {
            exception.Data.SafeAdd("HandleException_CallSite", $"{Path.GetFileName(file)}:{line}; {member}");

            // Building the report reads log files and the project database, so it runs on the
            // thread pool.
            PlgErrorReport errorReport = await Task.Run(() => FromException(exception));

            try
            {
                // A throwing callback ends handling here: no dialog is shown and nothing is saved.
                onReportCreated?.Invoke(errorReport);
            }
            catch (Exception ex)
            {
                FLog.Error("\"onReportCreated\" error report callback failed!", ex);
                return;
            }

            // Issuing commands to the UI-thread like this (using "BeginInvoke") instead of awaiting the async function
            // prevents our unhandled exception handler (OnUnhandledException_Throttled) from running continuously on the UI-thread.
            // (The UI-thread still needs a chance to handle the messages in its queue.)
            // This would apparently run even if we had executed all parts of OnUnhandledException_Throttled using their async counterparts
            // (e.g. LoadPageAsync instead of LoadPage). 
            WpfUtils.TryBeginInvoke(async () =>
            {
                try
                {
                    // Runs inside the UI-thread callback because it opens a modal window; false
                    // also comes back when showing the dialog fails.
                    bool sendReport = TryShowErrorReportDialog_CallFromUI(parentWindow, errorReport);
                    errorReport.UserClickedSend = sendReport;
                    // Either way the report is written to disk, including the log files, with file
                    // logging disabled for the duration.
                    if (sendReport)
                        await FLog.DisableFileLoggingWhileAsync(async () => await errorReport.TrySaveAndSendAsync(CancellationToken.None));
                    else
                        FLog.DisableFileLoggingWhile(() => { errorReport.TrySave(); });
                }
                catch (Exception ex)
                {
                    FLog.Error("Failed to send error report!", ex);
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            FLog.Error("Failed to handle exception!", ex);
        }
    }

    /// <summary>
    /// Shows the modal report window owned by parentWindow, prefilled with the stored email and the
    /// printed exception. The trimmed email is written to settings when it differs and is always
    /// copied into the report. Any exception is recorded in the report and yields false, so the
    /// report is then only saved.
    /// </summary>
    private static bool TryShowErrorReportDialog_CallFromUI(Window? parentWindow, PlgErrorReport errorReport)
    {
        // This runs on the main thread. Important.

        try
        {
            var errRepWin = new ErrorReportWindow();
            errRepWin.Owner = parentWindow;

            errRepWin.Email = AppSettings.Current.Email;
            errRepWin.ExceptionDetails = Print(errorReport.Exception);

            // ShowDialog returns bool?; closing the window without a result counts as not sending.
            var result = errRepWin.ShowDialog() == true;

            // Save email address to settings
            if (!string.Equals(errRepWin.Email?.Trim(), AppSettings.Current.Email, StringComparison.Ordinal))
            {
                // The comparison uses the trimmed text, so adding surrounding spaces alone does
                // not rewrite the settings.
                AppSettings.Current.Email = errRepWin.Email?.Trim();
                AppSettings.TrySaveCurrentSettingsIfChanged();
            }

            // Set even when the user cancels, so a report that is only saved still carries the
            // address.
            errorReport.errorReportBuilder.Info.Email = errRepWin.Email?.Trim();

            return result;
        }
        catch (Exception internalErrRepEx)
        {
            errorReport.errorReportBuilder.Info.SetErrorReportInternalException(nameof(TryShowErrorReportDialog_CallFromUI), internalErrRepEx);
            return false;
        }
    }

    /// <summary>
    /// Adds an existing file at the zip root under its own name. A missing file is skipped
    /// silently. A failure is recorded in the report, and even that recording is guarded, so this
    /// method does not throw.
    /// </summary>
    public void TryAddFileToZipRoot(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
                errorReportBuilder.AddFile(filePath, Path.GetFileName(filePath), false, false);
        }
        catch (Exception ex)
        {
            try { errorReportBuilder.Info.SetErrorReportInternalException(nameof(TryAddFileToZipRoot), ex); } catch { }
        }
    }

    /// <summary>
    /// Delegates to the builder's info text.
    /// </summary>
    public override string ToString()
    {
        return errorReportBuilder.Info.ToString();
    }

    /// <summary>
    /// Installs a process-wide callback on the builder type, so stack traces printed by any builder
    /// go through the enhanced stack trace type once this class is first used.
    /// </summary>
    static PlgErrorReport()
    {
        ErrorReportBuilder.InfoBuilder.DemystifyStackTraceCallback = (ex) =>
        {
            return new EnhancedStackTrace(ex).ToString()!;
        };
    }

    /// <summary>
    /// Formats an exception through the builder, which uses the stack-trace callback above; the
    /// dialog shows this text.
    /// </summary>
    public static string? Print(Exception? ex) => ErrorReportBuilder.Print(ex);
}
