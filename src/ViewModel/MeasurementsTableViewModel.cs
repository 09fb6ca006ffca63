/*
 * Keeps the measurement table: a private observable list, exposed read-only, that holds the newest
 * measurement at index 0. It is reloaded when the project changes, and new measurements are
 * inserted at the top. The nested MeasurementVM derives mass, peak frequency, density, MoE and
 * grade from stored mass bytes, raw audio and settings. It runs the FFT on a background task and
 * caches the MoE results after first use. Commands delete rows (marking each one deleted in the
 * project before removing it), export the table to xlsx, or play a row's audio, and
 * UpdateLeftSideButtons refreshes their enabled states after each change to the list.
 */
using ClosedXML.Excel;
using Zennorio.Log;
using Zennorio.Utils;
using Zennorio.WPF.Utils;
using Microsoft.Win32;
using NAudio.Wave;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using PortableLumberGrader.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UnitsNet;

namespace PortableLumberGrader.ViewModel
{
	public partial class MeasurementsTableViewModel : PropertyChangedBase
	{
		/// <summary>
		/// Index 0 is always the newest row, because loading sorts in descending order and adding
		/// inserts at 0; DeleteLastMeasurementCommand depends on this order.
		/// </summary>
		private readonly ObservableCollection<MeasurementVM> _measurements;
		private MeasurementVM _selectedMeasurement;
		/// <summary>
		/// Only the most recent player is kept; it is disposed before a replacement is created.
		/// </summary>
		private SoundPlayer currentSound;

		/// <summary>
		/// The commands must exist before anything calls UpdateLeftSideButtons or the
		/// SelectedMeasurement setter, since both dereference them.
		/// </summary>
		public MeasurementsTableViewModel(MainViewModel mainVM) {
			MainVM = mainVM ?? throw new ArgumentNullException(nameof(mainVM));
			_measurements = new ObservableCollection<MeasurementVM>();
			Measurements = new ReadOnlyObservableCollection<MeasurementVM>(_measurements);
			ExcelExportCommand = CreateExcelExportCommand();
			DeleteSelectedMeasurementCommand = CreateDeleteSelectedMeasurementCommand();
			DeleteLastMeasurementCommand = CreateDeleteLastMeasurementCommand();
			DeleteOutOfGradeMeasurementsCommand = CreateDeleteOutOfGradeMeasurementsCommand();
			PlaySelectedMeasurementCommand = CreatePlaySelectedMeasurementCommand();
			MainVM.PropertyChanged += MainVM_PropertyChanged;
		}

		public MainViewModel MainVM { get; }

		/// <summary>
		/// Call this function from UI thread.
		/// </summary>
		internal void OnProjectChanged_CallFromUI() {
			// Clearing first means a null project, or a project with no measurements, leaves the
			// table empty.
			_measurements.Clear();
			var measurements = MainVM.CurrentProject?.ReadMeasurements(MainVM.ShowAllRows);
			if (measurements != null && measurements.Any()) {
				// Sorts newest first by SampleId, then by DatabaseId: (3,10),(5,11),(5,12) becomes
				// (5,12),(5,11),(3,10). ToList materialises the sorted order before the rows are
				// added.
				measurements.OrderByDescending(vm => vm.SampleId)
					.ThenByDescending(vm => vm.DatabaseId)
					.ToList()
					.ForEach(vm => _measurements.Add(vm));
			}
			UpdateLeftSideButtons();
		}

		/// <summary>
		/// Only ShowAllRows is forwarded because DebugColumnVisibility reads it; IsDebugBuild is
		/// not watched.
		/// </summary>
		private void MainVM_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (string.Equals(e.PropertyName, nameof(MainViewModel.ShowAllRows), StringComparison.Ordinal)) {
				RaisePropertyChanged(nameof(DebugColumnVisibility));
			}
		}

		public ReadOnlyObservableCollection<MeasurementVM> Measurements { get; }

		/// <summary>
		/// Call this function from UI thread.
		/// </summary>
		internal void AddMeasurement_CallFromUI(MeasurementVM vm) {
			// A null vm throws before the list changes. Inserting at 0 keeps the newest-first
			// order used when loading.
			_measurements.Insert(0, vm ?? throw new ArgumentNullException(nameof(vm)));
			UpdateLeftSideButtons();
		}

		/// <summary>
		/// Pairs display text with a validity flag; ToString returns only the text, and
		/// HasInvalidParameters reads IsValid.
		/// </summary>
		public record TableCellVM(string Text, bool IsValid) {
			public override string ToString() {
				return Text;
			}
		}

		public sealed partial class MeasurementVM : PropertyChangedBase, WpfUtils.IWeakLanguageChangedHandler
		{
			/// <summary>
			/// Holds a result that was supplied up front; fftTask is used instead when none was
			/// given.
			/// </summary>
			private readonly AudioPeakDetector.Result _fftResult;
			private readonly Task<AudioPeakDetector.Result> fftTask;
			/// <summary>
			/// Stored as UTC ticks in a long so concurrent FFT tasks can read and write it
			/// atomically through Interlocked.
			/// </summary>
			private static long _lastFftCalculationErrorTime;
			private Tuple<Pressure?, Pressure?, Speed?> moeResults; // Item1 = MOE_Dynamic, Item2 = MOE_Static, Item3 = velocity. Null until first property is accessed.

			public bool IsDeleted { get; }
			public bool IsLogOnly { get; }

			/// <summary>
			/// A deleted, log-only row shows "DL"; a row that is neither shows an empty string.
			/// </summary>
			public string StatusString => (IsDeleted ? "D" : string.Empty) + (IsLogOnly ? "L" : string.Empty);

			public int SampleId { get; }

			public byte[] MassMeasurementBytes { get; }
			public DbAudioSamples.AudioSample RawAudioSample { get; }
			public DateTime Timestamp { get; }

			public AppSettings Settings { get; }

			public string SpeciesString => Settings.IsConiferous
				? Translations.Get(@"LumberSampleView", @"coniferousRadioButton")
				: Translations.Get(@"LumberSampleView", @"deciduousRadioButton");

			public TableCellVM LengthCmCell { get; }
			public TableCellVM WidthCmCell { get; }
			public TableCellVM HeightCmCell { get; }
			public TableCellVM CurrentMoistureContentPercentageCell { get; }
			public TableCellVM ServiceMoistureContentPercentageCell { get; }
			public TableCellVM CKDR_Cell { get; }
			/// <summary>
			/// Parses the stored bytes again on every access. Returns null when there are no bytes
			/// or parsing fails. With IsHalfWeight, a parsed 12.5 kg becomes 25 kg.
			/// </summary>
			public Mass? Mass {
				get {
					byte[] massBytes = MassMeasurementBytes;
					if (massBytes == null || massBytes.Length == 0)
						return null;
					RinstrumParser parser = new RinstrumParser();
					parser.Append(massBytes);
					if (!parser.TryParse(out Mass mass, out _, out _)) {
						return null;
					}
					return Settings.IsHalfWeight
						? mass * 2
						: mass;
				}
			}

			public string MassKgString => LumberSampleViewModel.ToString(Mass?.Kilograms, 1);

			/// <summary>
			/// Returns the supplied result if there is one; otherwise it waits on the task's
			/// Result, so the first read can block the calling thread until the FFT finishes.
			/// </summary>
			internal AudioPeakDetector.Result FftResult {
				get => _fftResult ?? fftTask?.Result ?? throw new InvalidOperationException("FftResult property not initialized or the FFT calculation returned null!");
				// A null value starts the background calculation: the raw audio is band-pass
				// filtered at its sample rate, Settings.Length is required, and peaks are detected
				// on a mono IEEE-float format. Any exception is reported and InvalidResult is
				// returned, so the task does not fault.
				private init {
					if (value == null) {
						_fftResult = null;
						fftTask = Task.Run(() => {
							try {
								AudioBuffer.BandPassFilter highPass = new AudioBuffer.BandPassFilter(RawAudioSample.SampleRate);
								float[] filteredAudio = highPass.TransformIntoNewArray(RawAudioSample.Samples);
								Length timberLength = Settings.Length ?? throw new FormatException("Measurement length missing!");
								return AudioPeakDetector.CalculateFrom(timberLength, filteredAudio, WaveFormat.CreateIeeeFloatWaveFormat(RawAudioSample.SampleRate, channels: 1), Settings);
							}
							catch (Exception ex) {
								HandleFftCalculationError(ex);
								return AudioPeakDetector.Result.InvalidResult;
							}
						});
					}
					else {
						_fftResult = value;
						fftTask = null;
					}
				}
			}

			/// <summary>
			/// The field starts at zero ticks, so the first error is always more than 20 seconds
			/// after the stored time.
			/// </summary>
			private static DateTime LastFftCalculationErrorTime {
				get => new DateTime(Interlocked.Read(ref _lastFftCalculationErrorTime), DateTimeKind.Utc);
				set => Interlocked.Exchange(ref _lastFftCalculationErrorTime, value.ToUniversalTime().Ticks);
			}

			/// <summary>
			/// Shows at most one error dialog per 20 seconds and only logs the rest. Errors at 0 s,
			/// 5 s and 25 s give a dialog, a log entry and a dialog.
			/// </summary>
			private static void HandleFftCalculationError(Exception ex) {
				var now = DateTime.UtcNow;
				if (now - LastFftCalculationErrorTime >= TimeSpan.FromSeconds(20)) {
					LastFftCalculationErrorTime = now;
					MainWindow.HandleException(ex, null);
				}
				else {
					FLog.Error(@"FFT calculation failed!", ex);
				}
			}

			/// <summary>
			/// Goes through FftResult, so reading it may wait for the background FFT.
			/// </summary>
			public Frequency Frequency => FftResult.PeakFrequency;

			public string FrequencyHzString => LumberSampleViewModel.ToString(FftResult.PeakFrequencyHz, 0);

			/// <summary>
			/// Built from the parsed mass and the settings' width, height and length.
			/// </summary>
			public Density? Density =>  ResultsViewModel.CalculateDensity(Mass, Settings.Width, Settings.Height, Settings.Length);

			public string DensityKgPerM3String => LumberSampleViewModel.ToString(Density?.KilogramsPerCubicMeter, 0);

			/// <summary>
			/// Invalid when density could not be computed or its class falls under or over the
			/// range.
			/// </summary>
			public bool IsDensityOutOfGradeOrInvalid => Density == null || IsDensityClassOutOfGradeOrInvalid;

			/// <summary>
			/// CompareExchange with null for both arguments reads the cache atomically. On a miss,
			/// MoE is computed from density, length, peak frequency, both moisture contents and
			/// CKDR, and stored. Two threads can both miss and compute; the later store replaces
			/// the earlier one.
			/// </summary>
			private (Pressure? MoeDynamic, Pressure? MoeStatic, Speed? Velocity) GetOrCalculateMoe() {
				var results = Interlocked.CompareExchange(ref moeResults, null, null);
				if (results == null) {
					ResultsViewModel.CalculateMOE(Density, Settings.Length, Frequency, Settings.MoistureContent_CurrentPercentage, Settings.MoistureContent_ServicePercentage, Settings.CKDR,
						out var moeDynamic, out var moeStatic, out var velocity);
					results = Tuple.Create(moeDynamic, moeStatic, velocity);
					Interlocked.Exchange(ref moeResults, results);
				}
				return (results.Item1, results.Item2, results.Item3);
			}

			public Pressure? DynamicMoE => GetOrCalculateMoe().MoeDynamic;

			public Pressure? StaticMoE => GetOrCalculateMoe().MoeStatic;

			public Speed? Velocity => GetOrCalculateMoe().Velocity;

			public bool IsDynamicMoeOutOfGradeOrInvalid => DynamicMoE == null || IsMoeClassOutOfGradeOrInvalid;

			public bool IsStaticMoeOutOfGradeOrInvalid => StaticMoE == null || IsMoeClassOutOfGradeOrInvalid;
			/// <summary>
			/// Velocity has no class check; only its absence makes it invalid.
			/// </summary>
			public bool IsVelocityOutOfGradeOrInvalid => Velocity == null;

			public string VelocityMpsString => LumberSampleViewModel.ToString(Velocity?.MetersPerSecond, 0);

			public string StaticMoE_GPa_String => LumberSampleViewModel.ToString(StaticMoE?.Gigapascals, 4);

			/// <summary>
			/// Needs all four values; if any is null, it returns nulls for all three classes.
			/// Otherwise it classifies with static MoE in GPa and density in kg/m³.
			/// </summary>
			internal (Classification.Class? Moe, Classification.Class? Density, Classification.Class? Overall) Classify() {
				Density? density = Density;
				var (moeDynamic, moeStatic, velocity) = GetOrCalculateMoe();
				if (density == null || moeDynamic == null || moeStatic == null || velocity == null)
					return (null, null, null);
				Classification.Classify(moeStatic.Value.Gigapascals, density.Value.KilogramsPerCubicMeter, Settings, out Classification.Class moeClass, out Classification.Class densityClass, out Classification.Class overallClass);
				return (moeClass, densityClass, overallClass);
			}

			/// <summary>
			/// Each call classifies again, so IsClassificationValid runs Classify twice and
			/// ClassificationName three times.
			/// </summary>
			private bool IsMoeClassOutOfGradeOrInvalid {
				get {
					var classification = Classify();
					return classification.Moe == null || Classification.IsUnderRange(classification.Moe) || Classification.IsOverRange(classification.Moe);
				}
			}

			private bool IsDensityClassOutOfGradeOrInvalid {
				get {
					var classification = Classify();
					return classification.Density == null || Classification.IsUnderRange(classification.Density) || Classification.IsOverRange(classification.Density);
				}
			}

			public bool IsClassificationValid => !IsMoeClassOutOfGradeOrInvalid && !IsDensityClassOutOfGradeOrInvalid;

			/// <summary>
			/// Shows the translated out-of-grade label when either class is missing or out of
			/// range.
			/// </summary>
			public string ClassificationName => IsClassificationValid ? Classify().Overall.Name : Translations.Get(@"MeasurementsTableView", @"outOfGradeClass");

			public string ShortClassificationName => IsClassificationValid ? Classify().Overall.Name : Translations.Get(@"MeasurementsTableView", @"shortOutOfGradeClass");

			/// <summary>
			/// Converts to local time and joins the short date ("d") and long time ("T") in
			/// WpfUtils.NumberCulture, separated by a space.
			/// </summary>
			public string TimestampString {
				get {
					var localtime = Timestamp.ToLocalTime();
					var dateString = localtime.ToString(@"d", WpfUtils.NumberCulture);
					var timeString = localtime.ToString(@"T", WpfUtils.NumberCulture);
					return $"{dateString} {timeString}";
				}
			}


			/// <summary>
			/// Used for direct (insert/update/delete)-operations in the database.
			/// Do not use for creating output to the UI.
			/// </summary>
			public int? DatabaseId { get; internal set; }
			public bool DatabaseIsDeleted { get; internal set; }
			public bool DatabaseIsLogOnly { get; internal set; }

			/// <summary>
			/// Returns true if there are missing or otherwise invalid measurement parameters.
			/// This does not test out-of-bounds value ranges!
			/// </summary>
			public bool HasInvalidParameters => !LengthCmCell.IsValid || !WidthCmCell.IsValid || !HeightCmCell.IsValid
				|| !CurrentMoistureContentPercentageCell.IsValid || !ServiceMoistureContentPercentageCell.IsValid || !CKDR_Cell.IsValid
				|| !IsMassValid || Density == null || DynamicMoE == null || StaticMoE == null || Velocity == null;

			/// <summary>
			/// Used by DeleteOutOfGradeMeasurementsCommand both to choose rows and to decide
			/// whether it can run.
			/// </summary>
			public bool IsOutOfGradeOrInvalid => HasInvalidParameters || IsDensityClassOutOfGradeOrInvalid || IsMoeClassOutOfGradeOrInvalid;

			/// <summary>
			/// Queued at Background priority; only the two classification names are re-announced.
			/// </summary>
			void WpfUtils.IWeakLanguageChangedHandler.OnLanguageChanged() {
				BeginInvokeIfRequired(() => {
					RaisePropertyChanged(nameof(ClassificationName));
					RaisePropertyChanged(nameof(ShortClassificationName));
				}, DispatcherPriority.Background);
			}
		}

		public DelegateCommand ExcelExportCommand { get; }
		public DelegateCommand DeleteSelectedMeasurementCommand { get; }
		public DelegateCommand DeleteLastMeasurementCommand { get; }
		public DelegateCommand DeleteOutOfGradeMeasurementsCommand { get; }

		/// <summary>
		/// Marks the row deleted in the project before removing it, so if marking throws, the row
		/// stays in the table and the error is handled.
		/// </summary>
		private DelegateCommand CreateDeleteSelectedMeasurementCommand() {
			return new DelegateCommand(() => {
				try {
					var vm = SelectedMeasurement;
					if (vm == null)
						return;
					if (!ConfirmUserWantsToDeleteMeasurement_CallFromUI())
						return;
					MainVM?.CurrentProject?.MarkMeasurementAsDeleted(vm);
					_measurements.Remove(vm);
					UpdateLeftSideButtons();
				}
				catch (Exception ex) {
					MainWindow.HandleException(ex);
				}
			}, () => SelectedMeasurement != null);
		}

		/// <summary>
		/// Removes index 0, which is the newest measurement under the table's ordering; the user
		/// still confirms first.
		/// </summary>
		private DelegateCommand CreateDeleteLastMeasurementCommand() {
			return new DelegateCommand(() => {
				try {
					if (_measurements.Count == 0)
						return;
					if (!ConfirmUserWantsToDeleteMeasurement_CallFromUI())
						return;
					var vm = _measurements[0];
					MainVM.CurrentProject?.MarkMeasurementAsDeleted(vm);
					_measurements.RemoveAt(0);
					UpdateLeftSideButtons();
				}
				catch (Exception ex) {
					MainWindow.HandleException(ex);
				}
			}, () => _measurements.Count > 0);
		}

		/// <summary>
		/// The user confirms once for the whole batch. CanExecute evaluates IsOutOfGradeOrInvalid
		/// for every row, which can wait on pending FFT tasks.
		/// </summary>
		private DelegateCommand CreateDeleteOutOfGradeMeasurementsCommand() {
			return new DelegateCommand(() => {
				try {
					if (_measurements.Count == 0)
						return;
					// The flag is reset in finally, so it also clears when the user declines and
					// the method returns.
					MainVM.IsModalDialogShown = true;
					try {
						if (MessageBox.Show(MainWindow.Instance, Translations.Get(@"MeasurementsTableView", @"deleteOutOfGradeMessage_Text"), Translations.Get(@"MeasurementsTableView", @"deleteOutOfGradeMessage_Title"),
							MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes) {
							return;
						}
					}
					finally {
						MainVM.IsModalDialogShown = false;
					}
					// ToList takes a snapshot because removing from _measurements while
					// enumerating it would throw.
					_measurements.Where(vm => vm.IsOutOfGradeOrInvalid).ToList().ForEach(vm => {
						MainVM.CurrentProject?.MarkMeasurementAsDeleted(vm);
						_measurements.Remove(vm);
					});
					UpdateLeftSideButtons();
				}
				catch (Exception ex) {
					MainWindow.HandleException(ex);
				}
			}, () => _measurements.Any(vm => vm.IsOutOfGradeOrInvalid));
		}

		/// <summary>
		/// PlaySelectedMeasurementCommand is not refreshed here because it depends only on the
		/// selection, which its setter handles.
		/// </summary>
		private void UpdateLeftSideButtons() {
			ExcelExportCommand.RaiseCanExecuteChanged();
			DeleteSelectedMeasurementCommand.RaiseCanExecuteChanged();
			DeleteLastMeasurementCommand.RaiseCanExecuteChanged();
			DeleteOutOfGradeMeasurementsCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Returns true only for Yes; the modal flag is cleared on every path.
		/// </summary>
		private bool ConfirmUserWantsToDeleteMeasurement_CallFromUI() {
			MainVM.IsModalDialogShown = true;
			try {
				return MessageBox.Show(MainWindow.Instance, Translations.Get(@"MeasurementsTableView", @"deleteMeasurementMessage_Text"),
					Translations.Get(@"MeasurementsTableView", @"deleteMeasurementMessage_Title"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes;
			}
			finally {
				MainVM.IsModalDialogShown = false;
			}
		}

		/// <summary>
		/// On success the saved file is opened. A user-facing I/O error is shown in a message box,
		/// and other exceptions go to the global handler.
		/// </summary>
		private DelegateCommand CreateExcelExportCommand() {
			return new DelegateCommand(() => {
				MainVM.IsModalDialogShown = true;
				try {
					var mainWindow = MainWindow.Instance;
					var dialog = new SaveFileDialog {
						Filter = Translations.Get(@"MeasurementsTableView", @"excelExportDialog_Filter") + " (*.xlsx)|*.xlsx",
						DefaultExt = ".xlsx",
						Title = Translations.Get(@"MeasurementsTableView", @"excelExportDialog_Title")
					};
					if (dialog.ShowDialog(mainWindow) != true)
						return;
					// osError is set only when locking the output file fails with a user-facing
					// I/O error; any other failure throws.
					ExportToExcel_CallFromUI(dialog.FileName, out Zennorio.Utils.FileLocker.UserFacingIOException osError);
					if (osError != null) {
						MessageBox.Show(mainWindow, osError.OsErrorMessage, Translations.Get(@"Error"), MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
					Process.Start(dialog.FileName);
				}
				catch (Exception ex) {
					MainWindow.HandleException(ex);
				}
				finally {
					MainVM.IsModalDialogShown = false;
				}
			}, () => _measurements.Count > 0);
		}

		/// <summary>
		/// Call this function from UI thread.
		/// </summary>
		private void ExportToExcel_CallFromUI(string outputFilePath, out Zennorio.Utils.FileLocker.UserFacingIOException osError) {
			// If the exception chain contains a UserFacingIOException, that exception is returned
			// through osError; otherwise the original exception is rethrown.
			osError = null;
			FileLocker excelFile;
			try {
				excelFile = FileLocker.Lock(outputFilePath, FileMode.Create, false, false, true, false, FileShare.Read);
			}
			catch (Exception ex) {
				var firstEx = ZennorioUtils.FindFirstException<FileLocker.UserFacingIOException>(ex);
				if (firstEx == null)
					throw;
				osError = firstEx;
				return;
			}
			// The workbook is written only after the file lock is held, and the lock is released
			// when the using block ends.
			using (excelFile) {
				using var workbook = new XLWorkbook();
				var worksheet = workbook.Worksheets.Add();
				// AddHeader counts headers here, so the bold loop and the column-sizing loop cover
				// exactly the header columns (fifteen).
				int numHeaders = 0;
				AddHeader("#");
				AddHeader(Translations.Get(@"MeasurementsTableView", @"timestampColumn"));
				AddHeader(Translations.Get(@"ExcelExport", @"speciesColumnHeader"));
				AddHeader(Translations.Get(@"LumberSampleView", @"lengthLabel"));
				AddHeader(Translations.Get(@"LumberSampleView", @"widthLabel"));
				AddHeader(Translations.Get(@"LumberSampleView", @"heightLabel"));
				AddHeader(Translations.Get(@"LumberSampleView", @"currentMoistureContentLabel"));
				AddHeader(Translations.Get(@"LumberSampleView", @"serviceMoistureContentLabel"));
				AddHeader(@"CKDR");
				AddHeader(Translations.Get(@"MeasurementsTableView", @"massColumn"));
				AddHeader(Translations.Get(@"ExcelExport", @"frequencyColumnHeader"));
				AddHeader(Translations.Get(@"ResultsView", @"densityLabel"));
				AddHeader(Translations.Get(@"ResultsView", @"velocityLabel"));
				AddHeader(Translations.Get(@"ResultsView", @"staticMoeLabel"));
				AddHeader(Translations.Get(@"MeasurementsTableView", @"classColumn"));
				for (int col = 1; col <= numHeaders; col++) {
					worksheet.Cell(1, col).Style.Font.Bold = true;
				}
				// Data starts under the header row and follows the table order, newest first. Each
				// row's AddCell calls must stay in the same order as the headers.
				int row = 2;
				foreach (var vm in _measurements) {
					// AddCell captures row and col, and col is reset to 1 for each row.
					int col = 1;
					AddCell(vm.SampleId);
					AddCell(vm.Timestamp.ToLocalTime());
					AddCell(vm.SpeciesString);
					AddCell(vm.Settings.LengthCM);
					AddCell(vm.Settings.WidthCM);
					AddCell(vm.Settings.HeightCM);
					AddCell(vm.Settings.MoistureContent_CurrentPercentage);
					AddCell(vm.Settings.MoistureContent_ServicePercentage);
					AddCell(vm.Settings.CKDR);
					AddCell(vm.Mass?.Kilograms);
					// Reading Frequency may wait for that row's FFT to finish.
					AddCell(vm.Frequency.Hertz);
					AddCell(vm.Density?.KilogramsPerCubicMeter);
					AddCell(vm.Velocity?.MetersPerSecond);
					AddCell(vm.StaticMoE?.Gigapascals);
					AddCell(vm.ClassificationName);

					++row;

					void AddCell(in XLCellValue value) {
						worksheet.Cell(row, col).Value = value;
						++col;
					}
				}
				for (int col = 1; col <= numHeaders; col++) {
					worksheet.Column(col).AdjustToContents();
				}
				// The workbook is saved through the stream obtained from the locked file.
				using var excelStream = excelFile.SimulateCreate();
				workbook.SaveAs(excelStream);

				// Pre-increment puts the first header in column 1, since ClosedXML columns are
				// 1-based.
				void AddHeader(in XLCellValue value) {
					worksheet.Cell(1, ++numHeaders).Value = value;
				}
			}
		}

		public DelegateCommand PlaySelectedMeasurementCommand { get; }

		private DelegateCommand CreatePlaySelectedMeasurementCommand() {
			return new DelegateCommand(OnPlaySelectedMeasurementClicked, () => SelectedMeasurement != null);
		}

		/// <summary>
		/// Stops results-view playback and disposes any earlier table player before creating a
		/// low-latency wave-out player for the row's raw samples with a 10 ms TimeSpan.
		/// </summary>
		private void OnPlaySelectedMeasurementClicked() {
			try {
				var vm = SelectedMeasurement;
				if (vm == null)
					return;
				MainVM.ResultsVM.StopAllSound();
				currentSound?.Dispose();
				currentSound = SoundPlayer.CreateWaveOutPlayer(vm.RawAudioSample.Samples, vm.RawAudioSample.SampleRate, lowLatency: true, TimeSpan.FromMilliseconds(10));
				currentSound.Play();
			}
			catch (Exception ex) {
				MainWindow.HandleException(ex);
			}
		}

		/// <summary>
		/// The equality check prevents repeated notifications. Delete-selected and play are
		/// refreshed because their CanExecute depends on the selection.
		/// </summary>
		public MeasurementVM SelectedMeasurement {
			get => _selectedMeasurement;
			set {
				if (_selectedMeasurement == value)
					return;
				_selectedMeasurement = value;
				RaisePropertyChanged(nameof(SelectedMeasurement));
				DeleteSelectedMeasurementCommand.RaiseCanExecuteChanged();
				PlaySelectedMeasurementCommand.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// Visible only when the build is a debug build and ShowAllRows is on.
		/// </summary>
		public Visibility DebugColumnVisibility => MainVM.IsDebugBuild && MainVM.ShowAllRows ? Visibility.Visible : Visibility.Collapsed;
	}
}
