using Zennorio.Log;
using Zennorio.Translation3;
using Zennorio.Utils;
using Zennorio.WPF.Utils;
using Microsoft.Win32;
using PortableLumberGrader.Model;
using static PortableLumberGrader.Model.InterProcessComm;
using static PortableLumberGrader.Model.Translations;
using PortableLumberGrader.View;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace PortableLumberGrader.ViewModel
{
    public class MainViewModel : DisposableBase.PropertyChangedBase
    {
        public record LanguageVM(CultureInfo Culture)
        {
            public string DisplayName
            {
                get
                {
                    var parts = (Culture.Parent?.NativeName ?? Culture.NativeName).Split((char[])null);
                    parts[0] = Culture.TextInfo.ToTitleCase(parts[0]);
                    return string.Join(" ", parts);
                }
            }
        }

        internal int _isModalDialogShown;
        internal int _isRecordTabSelected = 1;

        private ProjectFile _currentProject;

        private bool _showAllRows;

        private LanguageVM _selectedLanguage;

        private long _lastSoundErrorReportTime;

        // This will be `null` if it fails to initialize.
        private readonly Receiver ipcReceiver;

        // All possible languages shown in UI are always available as this top-level view model's property.
        public LanguageVM[] AvailableLanguages { get; } =
            AllTranslations.SupportedLanguages.Select(c => new LanguageVM(c)).ToArray();

        public MainViewModel()
        {
            RinstrumVM = new RinstrumForceViewModel(this);
            AudioDevicesVM = new AudioDevicesViewModel();
            AudioLevelVM = new AudioLevelViewModel();
            LumberSampleVM = new LumberSampleViewModel(this);
            ResultsVM = new ResultsViewModel(this);
            MeasurementsTableVM = new MeasurementsTableViewModel(this);

            RinstrumVM.PropertyChanged += RinstrumVM_PropertyChanged;

            CreateNewProjectCommand = new DelegateCommand(OnCreateNewProjectClicked);
            OpenProjectCommand = new DelegateCommand(OnOpenProjectClicked);
            SaveProjectCommand = new DelegateCommand(() => OnSaveProjectCommandClicked(out var _));
            SaveAsProjectCommand = new DelegateCommand(() => OnSaveAsProjectCommandClicked(isSaveAs: true, out var _));
            ExitCommand = new DelegateCommand(OnExitClicked);
            ShowSettingsWindowCommand = new DelegateCommand(OnShowSettingsWindowClicked);
            SendLogsWindowCommand = new DelegateCommand(OnSendLogsClicked);
            ShowAboutWindowCommand = new DelegateCommand(OnShowAboutWindowClicked);
            ShowManualCommand = new DelegateCommand(OnShowManualClicked);

            SelectedLanguage = GetInitialLanguage();
            this.ipcReceiver = CreateInterProcessListener();
        }

        protected override void OnDispose()
        {
            base.OnDispose();

            CurrentProject = null;

            RinstrumVM.PropertyChanged -= RinstrumVM_PropertyChanged;
            RinstrumVM.Dispose();
            AudioDevicesVM.Dispose();
            ResultsVM.Dispose();
        }

        public RinstrumForceViewModel RinstrumVM { get; }

        public AudioDevicesViewModel AudioDevicesVM { get; }

        public AudioLevelViewModel AudioLevelVM { get; }

        public LumberSampleViewModel LumberSampleVM { get; }

        public ResultsViewModel ResultsVM { get; }

        public MeasurementsTableViewModel MeasurementsTableVM { get; }

        private void RinstrumVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsDisposed)
                return;

            if (string.Equals(e.PropertyName, nameof(RinstrumVM.LastValueParsed), StringComparison.Ordinal))
            {
                ResultsVM.LastMassMeasured_CallFromUI = RinstrumVM.LastValueParsed;
            }
        }

        internal bool CanRecord
        {
            get
            {
                var isRecordTabSelected = IsRecordTabSelected;
                var isModalDialogShown = IsModalDialogShown;
                var hasProject = CurrentProject != null;

                return !isModalDialogShown && hasProject && isRecordTabSelected;
            }
        }

        internal bool IsRecordTabSelected
        {
            get => Interlocked.CompareExchange(ref _isRecordTabSelected, 0, 0) != 0;
            set => Interlocked.Exchange(ref _isRecordTabSelected, value ? 1 : 0);
        }

        internal bool IsModalDialogShown
        {
            get => Interlocked.CompareExchange(ref _isModalDialogShown, 0, 0) != 0;
            set => Interlocked.Exchange(ref _isModalDialogShown, value ? 1 : 0);
        }

        internal ProjectFile CurrentProject
        {
            get => Interlocked.CompareExchange(ref _currentProject, null, null);
            set
            {
                var oldProject = Interlocked.Exchange(ref _currentProject, value);
                if (!ReferenceEquals(oldProject, value))
                    oldProject?.Dispose();
            }
        }

        public DelegateCommand CreateNewProjectCommand { get; }
        public DelegateCommand OpenProjectCommand { get; }
        public DelegateCommand SaveProjectCommand { get; }
        public DelegateCommand SaveAsProjectCommand { get; }
        public DelegateCommand ExitCommand { get; }
        public DelegateCommand ShowSettingsWindowCommand { get; }
        public DelegateCommand SendLogsWindowCommand { get; }
        public DelegateCommand ShowAboutWindowCommand { get; }
        public DelegateCommand ShowManualCommand { get; }

        private void OnCreateNewProjectClicked()
        {
            try
            {
                ShowUnsavedChangesDialogAndOptionallySave_CallFromUI(out var cancel);
                if (cancel)
                    return;

                ProjectFile.EnforceAppDataProjectDirectorySizeQuota();

                var newProject = ProjectFile.CreateNew(out var ioException);
                if (ioException != null)
                {
                    IsModalDialogShown = true;
                    try
                    {
                        MessageBox.Show(MainWindow.Instance, ioException.OsErrorMessage, Translations.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        IsModalDialogShown = false;
                    }
                    return;
                }

                AudioLevelVM.LastFftResult = (null, null);

                SelectRecordTab_CallFromUI();

                CurrentProject = newProject;

                OnProjectChanged_CallFromUI(isNewProject: true);
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private void OnOpenProjectClicked()
        {
            try
            {
                IsModalDialogShown = true;

                string openProjectFilePath;
                try
                {
                    var mainWindow = MainWindow.Instance;

                    var dialog = new OpenFileDialog();

                    dialog.Filter = Translations.Get(nameof(MainWindow), "openSaveDialog_Filter") + " (*.fplg)|*.fplg";
                    dialog.DefaultExt = ".fplg";
                    dialog.InitialDirectory = GetFileDialogInitialDirPath();
                    dialog.Title = Translations.Get(nameof(MainWindow), nameof(MainWindow.openFileMenuItem));

                    if (!dialog.ShowDialog(mainWindow).GetValueOrDefault())
                        return;

                    openProjectFilePath = dialog.FileName;

                    SetFileDialogInitialDirPath_FromFilePath(openProjectFilePath);
                }
                finally
                {
                    IsModalDialogShown = false;
                }

                OpenProjectFile_CallFromUI(openProjectFilePath);
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        internal void OpenProjectFile_CallFromUI(string projectFilePath)
        {
            if (FileLocker.IsSamePath(CurrentProject?.UserVisibleFilePath, projectFilePath) ||
                FileLocker.IsSamePath(CurrentProject?.StreamingDbFilePath, projectFilePath))
                return;

            ShowUnsavedChangesDialogAndOptionallySave_CallFromUI(out var cancel);
            if (cancel)
                return;

            if (!ProjectFile.IsProjectFileInAppData(projectFilePath))
            {
                ProjectFile.EnforceAppDataProjectDirectorySizeQuota();
            }

            var project = ProjectFile.OpenExisting(projectFilePath, out var ioException);

            var mainWindow = MainWindow.Instance;

            if (ioException != null)
            {
                IsModalDialogShown = true;
                try
                {
                    MessageBox.Show(mainWindow, ioException.OsErrorMessage, Translations.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsModalDialogShown = false;
                }
                return;
            }

            SelectViewTab_CallFromUI();

            CurrentProject = project;
            OnProjectChanged_CallFromUI(isNewProject: false);

            if (!string.IsNullOrEmpty(project.UserVisibleFilePath))
            {
                AppSettings.Current.AddOrUpdateRecentProjectPath(project.UserVisibleFilePath);
                AppSettings.TrySaveCurrentSettingsIfChanged();
            }
        }

        private void OnExitClicked()
        {
            try
            {
                var mainWindow = MainWindow.Instance;
                mainWindow?.Close();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private void OnShowSettingsWindowClicked()
        {
            try
            {
                IsModalDialogShown = true;
                try
                {
                    var settingsVM = new SettingsViewModel();

                    var settingsWindow = new SettingsWindow()
                    {
                        Owner = MainWindow.Instance,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        DataContext = settingsVM,
                    };

                    var dialogResult = settingsWindow.ShowDialog();
                    if (!dialogResult.GetValueOrDefault())
                        return;
                }
                finally
                {
                    IsModalDialogShown = false;
                }

                AppSettings.TrySaveCurrentSettingsIfChanged();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private void OnSaveProjectCommandClicked(out bool cancel)
        {
            cancel = false;
            try
            {
                var project = CurrentProject;
                if (project == null)
                    return;

                if (string.IsNullOrEmpty(project.UserVisibleFilePath))
                {
                    OnSaveAsProjectCommandClicked(isSaveAs: false, out cancel);
                    return;
                }

                IsModalDialogShown = true;
                try
                {
                    project.SaveTo(project.UserVisibleFilePath);
                    UpdateWindowTitle();
                }
                finally
                {
                    IsModalDialogShown = false;
                }
            }
            catch (Exception ex)
            {
                // A failed save cancels what asked for it, so unsaved changes are not dropped.
                cancel = true;
                MainWindow.HandleException(ex);
            }
        }

        private void OnSaveAsProjectCommandClicked(bool isSaveAs, out bool cancel)
        {
            cancel = false;
            try
            {
                var project = CurrentProject;
                if (project == null)
                    return;

                IsModalDialogShown = true;
                try
                {
                    var mainWindow = MainWindow.Instance;

                    var dialog = new SaveFileDialog();

                    dialog.Filter = Translations.Get(nameof(MainWindow), "openSaveDialog_Filter") + " (*.fplg)|*.fplg";
                    dialog.DefaultExt = ".fplg";
                    dialog.InitialDirectory = GetFileDialogInitialDirPath();
                    dialog.FileName = string.IsNullOrEmpty(project.UserVisibleFilePath) ? ProjectFile.CreateTimestampFileName(project.CreationDate) : Path.GetFileNameWithoutExtension(project.UserVisibleFilePath);
                    dialog.Title = Translations.Get(nameof(MainWindow), isSaveAs ? nameof(MainWindow.saveFileAsMenuItem) : nameof(MainWindow.saveFileMenuItem));

                    if (!dialog.ShowDialog(mainWindow).GetValueOrDefault())
                    {
                        cancel = true;
                        return;
                    }

                    project.SaveTo(dialog.FileName);

                    SetFileDialogInitialDirPath_FromFilePath(dialog.FileName);

                    AppSettings.Current.AddOrUpdateRecentProjectPath(project.UserVisibleFilePath);
                    AppSettings.TrySaveCurrentSettingsIfChanged();

                    UpdateWindowTitle();
                }
                finally
                {
                    IsModalDialogShown = false;
                }
            }
            catch (Exception ex)
            {
                // A failed save cancels what asked for it, so unsaved changes are not dropped.
                cancel = true;
                MainWindow.HandleException(ex);
            }
        }

        private static string GetFileDialogInitialDirPath()
        {
            var lastUsedDirPath = AppSettings.Current.LastProjectDirectoryUsed;

            if (Directory.Exists(lastUsedDirPath))
                return lastUsedDirPath;

            var myDocsDirPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (Directory.Exists(myDocsDirPath))
                return myDocsDirPath;

            return null;
        }

        private static void SetFileDialogInitialDirPath_FromFilePath(string filePath)
        {
            var dirPath = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (Directory.Exists(dirPath) && !FileLocker.IsSamePath(dirPath, ProjectFile.AppDataProjectDirPath))
            {
                AppSettings.Current.LastProjectDirectoryUsed = dirPath;
            }
        }

        internal void ShowUnsavedChangesDialogAndOptionallySave_CallFromUI(out bool cancel)
        {
            cancel = false;

            var project = CurrentProject;
            if (!(project?.HasChanged ?? false))
                return;

            IsModalDialogShown = true;
            try
            {
                var projectName = Path.GetFileNameWithoutExtension(project.UserVisibleFilePath);
                if (string.IsNullOrEmpty(projectName))
                    projectName = Translations.Get("unnamedProjectName");

                var result = MessageBox.Show(MainWindow.Instance, string.Format(Translations.Get(nameof(MainWindow), "saveProjectChanges_MsgBoxText"), projectName), Translations.Get(nameof(MainWindow), "saveProjectChanges_MsgBoxTitle"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);

                cancel = result == MessageBoxResult.Cancel;
                if (cancel)
                    return;

                if (result != MessageBoxResult.Yes)
                    return;
            }
            finally
            {
                IsModalDialogShown = false;
            }

            OnSaveProjectCommandClicked(out cancel);
        }

        private async void OnSendLogsClicked()
        {
            try
            {
                IsModalDialogShown = true;

                await SendFileWindow.ShowAsync(async (cancellationToken, progress) =>
                {
                    await PlgErrorReport.FromLogs().TrySaveAndSendAsync(cancellationToken, progress);
                });
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
            finally
            {
                IsModalDialogShown = false;
            }
        }

        private void OnShowAboutWindowClicked()
        {
            try
            {
                IsModalDialogShown = true;

                var aboutWindow = new AboutWindow()
                {
                    Owner = MainWindow.Instance,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                aboutWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
            finally
            {
                IsModalDialogShown = false;
            }
        }

        private void SelectRecordTab_CallFromUI()
        {
            var mainWindow = MainWindow.Instance;
            if (mainWindow == null)
                return;

            mainWindow.tabControl.SelectedIndex = 0;
        }

        private void SelectViewTab_CallFromUI()
        {
            var mainWindow = MainWindow.Instance;
            if (mainWindow == null)
                return;

            mainWindow.tabControl.SelectedIndex = 1;
        }

        private void OnProjectChanged_CallFromUI(bool isNewProject)
        {
            UpdateWindowTitle();

            AudioDevicesVM.AudioLevelView_CallFromUI.OnProjectChanged_CallFromUI(isNewProject);
            ResultsVM.OnProjectChanged_CallFromUI();
            MeasurementsTableVM.OnProjectChanged_CallFromUI();
            LumberSampleVM.OnProjectChanged_CallFromUI(isNewProject);
        }

        public bool ShowAllRows
        {
            get => _showAllRows;
            set
            {
                if (_showAllRows == value)
                    return;

                _showAllRows = value;
                RaisePropertyChanged(nameof(ShowAllRows));
            }
        }

        public Visibility DebugControlVisibility => IsDebugBuild ? Visibility.Visible : Visibility.Collapsed;

        public bool IsDebugBuild
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        private void OnShowManualClicked()
        {
            try
            {
                var pdfPath = Path.Combine(Path.GetDirectoryName(typeof(MainViewModel).Assembly.Location), "portable_lumber_grader_manual_en.pdf");
                if (File.Exists(pdfPath))
                    Process.Start(pdfPath);
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        public string WindowTitle
        {
            get
            {
                var project = CurrentProject;
                if (project == null)
                    return FormattableString.Invariant($"Zennorio Portable Lumber Grader v{AppSettings.CurrentAppVersion}");

                var projectName = Path.GetFileName(CurrentProject?.UserVisibleFilePath);

                if (string.IsNullOrEmpty(projectName))
                    projectName = Translations.Get("unnamedProjectName");

                var hasChanged = project.HasChanged ? "*" : string.Empty;

                return FormattableString.Invariant($"Zennorio Portable Lumber Grader v{AppSettings.CurrentAppVersion} - {projectName}{hasChanged}");
            }
        }

        internal void UpdateWindowTitle()
        {
            RaisePropertyChanged(nameof(WindowTitle));
        }

        public LanguageVM SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (value?.Culture == null)
                    throw new ArgumentNullException(nameof(value));

                if (LanguageComparer.Default.Equals(_selectedLanguage?.Culture, value.Culture))
                    return;

                _selectedLanguage = value;
                RaisePropertyChanged(nameof(SelectedLanguage));

                Translations.ChangeLanguageTo(value?.Culture);

                UpdateWindowTitle();
            }
        }

        private LanguageVM GetInitialLanguage()
        {
            var settingsLanguage = AppSettings.Current.CurrentLanguage;
            var systemLanguage = AllTranslations.GetDefaultLanguageForCurrentSystem();

            var viewModel = AvailableLanguages.FirstOrDefault(vm => LanguageComparer.Default.Equals(vm.Culture, settingsLanguage)) ??
                            AvailableLanguages.First(vm => LanguageComparer.Default.Equals(vm.Culture, systemLanguage));

            return viewModel;
        }

        private DateTime LastSoundErrorReportTime
        {
            get => new DateTime(Interlocked.CompareExchange(ref _lastSoundErrorReportTime, 0L, 0L), DateTimeKind.Utc);
            set => Interlocked.Exchange(ref _lastSoundErrorReportTime, value.ToUniversalTime().Ticks);
        }

        internal bool ShoudSendSilentSoundError()
        {
            var now = DateTime.UtcNow;
            var lastReportDate = LastSoundErrorReportTime.Date;

            if (lastReportDate == now.Date)
                return false;

            LastSoundErrorReportTime = now;

            return true;
        }

        private Receiver CreateInterProcessListener()
        {
            try
            {
                var ipcReceiver = new Receiver("zennorio_portablelumbergrader_a1c702dd4e8e4a0899f3b3ba7886b3ad");
                ipcReceiver.MessageReceived += InterProcessReceiver_MessageReceived;

                return ipcReceiver;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to listen for IPC messages!", ex);
                return null;
            }
        }

        private void InterProcessReceiver_MessageReceived(string message)
        {
            try
            {
                var mainWindow = MainWindow.Instance;
                if (!mainWindow.IsLoaded || IsDisposed)
                    return;

                if (!File.Exists(message))
                    return;

                OpenProjectFile_CallFromUI(message);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(message))
                {
                    ex.Data.SafeAdd("ProjectPathThatFailedToOpen", message);
                }

                MainWindow.HandleException(ex, report => report.TryAddFileToZipRoot(message));
            }
        }
    }
}
