/*
 * Shows a live input level meter with a slow bar, a fast bar, a clipping warning and a trigger
 * level set by a slider, plus a trigger signal waveform and an FFT spectrum. Level updates go into
 * a concurrent queue, and a render-priority dispatcher timer empties it every 100 ms and merges
 * the entries into one bar update. Slider changes write the trigger level to the view model and
 * the app settings, move the trigger line, and restart a background timer that refreshes the plot
 * and the warning label once dragging pauses. FFT results are computed on a thread-pool task
 * guarded by an interlocked flag, then handed back to the dispatcher and stored in the view
 * model's LastFftResult, whose change notification redraws the trigger and FFT plots. The bar plot
 * relies on a fixed plottable order from InitBarPlot_CallFromUI: the clipping rectangle at index
 * 0, the bars at 1 and the trigger line at 2.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NAudio.Wave;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using PortableLumberGrader.ViewModel;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;

namespace PortableLumberGrader.View
{
    public partial class AudioLevelView : UserControl
    {
        /// <summary>
        /// Holds the previous DataContext, so the change handler can unsubscribe from the old view
        /// model before the field is overwritten.
        /// </summary>
        private object? currDataContext;
        /// <summary>
        /// Empties the level queue every 100 ms while the control is loaded; it is started in
        /// Loaded and stopped in Unloaded.
        /// </summary>
        private readonly DispatcherTimer volumeBarPlotUpdateTimer;

        /// <summary>
        /// Lower end of the meter and the slider in dB. Bar heights are offset by its negation, so
        /// -60 dB draws at height 0 and 0 dB at height 60.
        /// </summary>
        internal const double MinVolumeDb = -60;

        /// <summary>
        /// After the last clipping update, the clipping rectangle stays visible until at least this
        /// much time has passed, so that short clips can still be seen.
        /// </summary>
        private static readonly TimeSpan KeepClippingDisplayedDuration = TimeSpan.FromMilliseconds(1000);
        private static readonly ScottPlot.Color ClippingIndicatorColor = ScottPlot.Colors.Tomato;
        private static readonly ScottPlot.Color SlowBarColor = ScottPlot.Color.FromARGB(0xFF1F77B4);
        private static readonly ScottPlot.Color FastBarColor = ScottPlot.Colors.SkyBlue;
        private static readonly ScottPlot.Color TriggerLineColor = ScottPlot.Colors.Red;

        /// <summary>
        /// Producers add entries through ScheduleVolumePlotUpdate, and each timer tick takes them
        /// all out; the concurrent queue lets them add entries without a lock.
        /// </summary>
        private readonly ConcurrentQueue<VolumePlotUpdateParams> volumePlotUpdateParamsQueue = new();

        /// <summary>
        /// UTC time of the last clipping update. MinValue means none, which makes the hold check
        /// expire on the next non-clipping update.
        /// </summary>
        private DateTime lastClippingTime = DateTime.MinValue;

        /// <summary>
        /// Debounce timer for slider moves; it is stopped on its first tick, so each restart gives
        /// a single refresh.
        /// </summary>
        private readonly DispatcherTimer sliderTimer;

        /// <summary>
        /// Flag that is 0 or 1 and is changed only through Interlocked. It is 1 from the start of
        /// an FFT calculation until its UI update has run, so overlapping calls are dropped.
        /// </summary>
        private int _isCalculatingFft;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioLevelView"/> class.
        /// </summary>
        public AudioLevelView()
        {
            this.InitializeComponent();

            this.volumeBarPlotUpdateTimer = CreateVolumePlotUpdateTimer(this);
            this.volumeBarPlotUpdateTimer.Tick += this.VolumeBarPlotUpdateTimer_Tick;

            this.sliderTimer = CreateSliderTimer(this);
            // The slider timer reuses the 100 ms meter interval, so the refresh comes 100 ms after
            // the last slider change.
            this.sliderTimer.Interval = this.volumeBarPlotUpdateTimer.Interval;
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Event handler")]
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The bar plot is built before the slider, so the trigger line already exists when
                // InitSlider_CallFromUI sets the slider value and ValueChanged moves the line.
                this.InitBarPlot_CallFromUI();
                this.InitSlider_CallFromUI();
                this.InitSignalPlot_CallFromUI();
                this.ClearFftPlot_CallFromUI();

                // Started only after the plots exist, because the tick handler casts PlottableList
                // entries by index.
                this.volumeBarPlotUpdateTimer.Start();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Event handler")]
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.volumeBarPlotUpdateTimer.Stop();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private AudioLevelViewModel? VM
        {
            get;
            set;
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // The old context comes from the field, not from the event args, and the field is
                // updated only after the handlers have been moved over.
                this.OnDataContextChanged(this.currDataContext, this.DataContext);
                this.currDataContext = this.DataContext;
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private void OnDataContextChanged(object? oldDataContext, object? newDataContext)
        {
            if (oldDataContext is AudioLevelViewModel oldVM)
            {
                oldVM.PropertyChanged -= this.AudioLevelVM_PropertyChanged;
            }

            if (newDataContext is AudioLevelViewModel newVM)
            {
                this.VM = newVM;
                newVM.PropertyChanged += this.AudioLevelVM_PropertyChanged;
            }
            else
            {
                this.VM = null;
            }

            // Redraws from the new view model's last FFT result, or clears the plots when there is
            // no view model or no result.
            this.OnLastFftResultChanged();
        }

        private void AudioLevelVM_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only LastFftResult changes cause a redraw; the property name is compared ordinally.
            if (string.Equals(e.PropertyName, nameof(AudioLevelViewModel.LastFftResult), StringComparison.Ordinal))
            {
                this.OnLastFftResultChanged();
            }
        }

        private void OnLastFftResultChanged()
        {
            var lastFftResult = this.VM?.LastFftResult;
            // A missing view model, a missing tuple or a null Result all lead to the cleared
            // trigger plot.
            if (lastFftResult?.Result is null)
            {
                this.ClearTriggerSignalPlot_CallFromUI();
            }
            else
            {
                this.SetTriggerSignalPlot_CallFromUI(
                     lastFftResult.Value.Result.SignalBuffer,
                     lastFftResult.Value.Result.SignalWaveFormat.SampleRate);
            }
            this.SetFftPlot_CallFromUI(lastFftResult?.Result);

            // With no result the settings argument is null, but SetFftSearchRange_CallFromUI uses
            // it only when the result is non-null, and both come from the same tuple.
            SetFftSearchRange_CallFromUI(this.fftSearchRangeTextBlock, lastFftResult?.Settings!, lastFftResult?.Result);
        }

        /// <remarks>Call from UI.</remarks>
        internal void Clear__CallFromUI()
        {
            // Resets channel availability, the meter, the trigger signal and the FFT plot. The VM
            // call is skipped when no view model is set.
            this.VM?.SetChannelAvailability_CallFromUI(hasLeftChannel: false, hasRightChannel: false);
            this.ResetBarPlot_CallFromUI();
            this.ClearTriggerSignalPlot_CallFromUI();
            this.ClearFftPlot_CallFromUI();
        }

        private static DispatcherTimer CreateVolumePlotUpdateTimer(UserControl ctrl)
        {
            // Fixed meter refresh period in milliseconds.
            const double AgnosticCycleTime_ms = 100;

            return new DispatcherTimer(DispatcherPriority.Render, ctrl.Dispatcher)
            {
                // Interval should be equal (or at most slightly smaller) to the sampling interval Ts = 1 / SR,
                // which defines the width of a buffer to create the bar plot from.
                Interval = TimeSpan.FromMilliseconds(AgnosticCycleTime_ms)
            };
        }

        /// <remarks>Call from UI.</remarks>
        internal void ScheduleVolumePlotUpdate(DateTime utcNow, double slowVolumeDb, double fastVolumeDb, bool isClipping)
        {
            // Adds one entry per call. The next tick merges all entries that have arrived since
            // the previous one.
            this.volumePlotUpdateParamsQueue.Enqueue(new VolumePlotUpdateParams(utcNow, slowVolumeDb, fastVolumeDb, isClipping, false));
        }

        /// <remarks>Call from UI.</remarks>
        private void ScheduleVolumePlotUpdate_RedrawOnly()
        {
            // A redraw-only entry is added only when the queue is empty, so fast slider moves do
            // not pile up entries. Waiting real updates already cause a refresh.
            if (this.volumePlotUpdateParamsQueue.IsEmpty)
            {
                this.volumePlotUpdateParamsQueue.Enqueue(new VolumePlotUpdateParams(DateTime.UtcNow, 0, 0, false, true));
            }
        }

        private List<VolumePlotUpdateParams> GetLatestVolumePlotUpdates()
        {
            var ret = new List<VolumePlotUpdateParams>();
            while (true)
            {
                // Keeps dequeuing until the queue is empty, so entries added while this loop runs
                // are also taken.
                if (!this.volumePlotUpdateParamsQueue.TryDequeue(out VolumePlotUpdateParams? i)) break;
                ret.Add(i);
            }
            return ret;
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Event handler")]
        private void VolumeBarPlotUpdateTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                var volumePlotUpdates = this.GetLatestVolumePlotUpdates();
                // With nothing queued the plot is not refreshed at all.
                if (volumePlotUpdates.Count == 0) return;

                // Redraw-only entries carry zero levels, so they are left out of the maxima. For
                // example, slow entries -20 and -15 plus a redraw-only entry give -15, not 0. If
                // every entry is redraw-only, only the refresh below runs.
                if (!volumePlotUpdates.All(i => i.RedrawOnly))
                {
                    var maxSlowDb = volumePlotUpdates.Where(i => !i.RedrawOnly).Max(i => i.SlowVolumeDb);
                    var maxFastDb = volumePlotUpdates.Where(i => !i.RedrawOnly).Max(i => i.FastVolumeDb);

                    // A NaN maximum means no valid level, so the bar and the clipping warning are
                    // hidden, and the refresh below shows that.
                    if (double.IsNaN(maxSlowDb) || double.IsNaN(maxFastDb))
                    {
                        this.HidePlotBar_CallFromUI();
                    }
                    else
                    {
                        // The time of the newest real entry drives the clipping hold, and a clip
                        // anywhere in the interval counts as clipping.
                        var nowUtc = volumePlotUpdates.Last(i => !i.RedrawOnly).UtcNow;
                        var isClipping = volumePlotUpdates.Any(i => !i.RedrawOnly && i.IsClipping);
                        this.SetPlotBar_CallFromUI(nowUtc, maxSlowDb, maxFastDb, isClipping);
                    }
                }

                // One refresh per tick, whether the bars changed or only the trigger line moved.
                this.levelPlot.Refresh();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        /// <summary>
        /// Converts the absolute sample to dB with 20·log10. For example, 0.1 gives -20 dB, which
        /// meets a -20 dB trigger. A zero sample gives negative infinity and never reaches a finite
        /// trigger.
        /// </summary>
        internal static bool DoesSampleExceedTrigger(float sample, double triggerLevelDb)
        {
            var f = Math.Abs(sample);
            return 20 * Math.Log10(f) >= triggerLevelDb;
        }

        /// <summary>
        /// DbToBar maps -60 to 0, -20 to 40 and 0 to 60; BarToDb reverses it for the tick labels.
        /// </summary>
        private static double DbToBar(double db) => -MinVolumeDb + db;
        private static double BarToDb(double bar) => bar + MinVolumeDb;

        private void InitBarPlot_CallFromUI()
        {
            // The plottables are added in a fixed order: the rectangle (index 0), the bars (1) and
            // the trigger line (2). Other methods index PlottableList by these positions, so the
            // order of the Add calls must stay.
            this.levelPlot.Plot.Clear();
            this.levelPlot.UserInputProcessor.Disable();
            this.levelPlot.Menu = null;
            this.levelPlot.Plot.ScaleFactor = MainWindow.GetScottPlotScaleFactor(this);

            // The rectangle covers the bar's width from -10 dB (bar height 50) up to 70, the top
            // of the axis, which lies above 0 dB (60).
            var vol_clipping_rect = this.levelPlot.Plot.Add.Rectangle(
                left: -0.5,
                right: +0.5,
                bottom: DbToBar(-10),
                top: 70);
            vol_clipping_rect.FillColor = ClippingIndicatorColor;
            vol_clipping_rect.IsVisible = false;

            // Both bars start at the minimum (height 0) and share position 0. The fast bar is half
            // as wide and drawn over the slow bar.
            var vol_bar = this.levelPlot.Plot.Add.Bars(values: [DbToBar(MinVolumeDb), DbToBar(MinVolumeDb)]);
            vol_bar.ValueLabelStyle.FontSize = (float)this.levelPlot.FindResource("PlotAudioLevelFontSize");
            vol_bar.Bars[0].FillColor = SlowBarColor;
            vol_bar.Bars[0].Position = 0;
            vol_bar.Bars[1].FillColor = FastBarColor;
            vol_bar.Bars[1].Position = 0;
            vol_bar.Bars[1].Size /= 2;

            var tickGenerator = new ScottPlot.TickGenerators.NumericAutomatic();
            // Labels show dB rather than bar height; for example, the tick at 40 reads -20.
            tickGenerator.LabelFormatter = x => FormattableString.Invariant($"{BarToDb(x):F0}");
            this.levelPlot.Plot.Axes.Left.TickGenerator = tickGenerator;
            var tickFontSize = (float)this.levelPlot.FindResource("PlotAxisFontSize");
            this.levelPlot.Plot.Axes.Left.TickLabelStyle.FontSize = tickFontSize;
            this.levelPlot.Plot.Axes.Bottom.SetTicks([], []);

            // The y range 0 to 70 in bar units equals -60 dB to +10 dB, which leaves room above 0
            // dB for the clipping rectangle.
            this.levelPlot.Plot.Axes.SetLimits(
                left: -0.5,
                right: 0.5,
                bottom: 0,
                top: 70);

            // Starts at height 0; SetBarPlotTriggerLinePosition_CallFromUI moves it to the slider
            // value.
            var triggerLine = this.levelPlot.Plot.Add.Line(-0.5, 0, 0.5, 0);
            triggerLine.Color = TriggerLineColor;
            triggerLine.LineWidth = 2;

            this.levelPlot.Plot.HideGrid();

            // No padding for y axis
            var leftAxis = (ScottPlot.AxisPanels.AxisBase)this.levelPlot.Plot.Axes.Left;
            leftAxis.EmptyLabelPadding = new ScottPlot.PixelPadding(0, leftAxis.EmptyLabelPadding.Right, leftAxis.EmptyLabelPadding.Bottom, leftAxis.EmptyLabelPadding.Top);
            leftAxis.PaddingBetweenTickAndAxisLabels = new ScottPlot.PixelPadding(0);
            leftAxis.PaddingOutsideAxisLabels = new ScottPlot.PixelPadding(0);
            leftAxis.LabelPixelPadding = new ScottPlot.PixelPadding(0);
            leftAxis.TickLabelStyle.Padding = 0;
            leftAxis.TickLabelStyle.PixelPadding = new ScottPlot.PixelPadding(0);

            // Remove the 'dB' label
            leftAxis.LabelStyle.IsVisible = false;
            leftAxis.LabelStyle.FontSize = 0;
            leftAxis.LabelStyle.Padding = 0;
            leftAxis.LabelStyle.PixelPadding = new ScottPlot.PixelPadding(0);

            // Hides the bars and places the trigger line at the current slider value.
            this.ResetBarPlot_CallFromUI();
        }

        /// <remarks>Call from UI.</remarks>
        private void ResetBarPlot_CallFromUI()
        {
            // The scale factor is read from MainWindow again on each reset.
            this.levelPlot.Plot.ScaleFactor = MainWindow.GetScottPlotScaleFactor(this);
            this.HidePlotBar_CallFromUI();
            this.SetBarPlotTriggerLinePosition_CallFromUI(this.CurrentSliderValueDb_CallFromUI);
            this.levelPlot.Refresh();
        }

        /// <remarks>Call from UI.</remarks>
        private void SetPlotBar_CallFromUI(DateTime now, double slowVolumeDb, double fastVolumeDb, bool isClipping)
        {
            // Clamps to [-60, 0]. For example, -75 draws at height 0 and +3 at height 60.
            double ClampDb(double db) => Math.Min(0, Math.Max(MinVolumeDb, db));

            // ToUniversalTime treats Unspecified as local time, which would shift the time
            // compared with the UTC clipping time, so such values are rejected.
            if (now.Kind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");

            var barPlot = (BarPlot)this.levelPlot.Plot.PlottableList[1];
            barPlot.IsVisible = true;

            var slowBar = barPlot.Bars[0];
            // Negative infinity or NaN hides the bar. The label caps the value at 0 but does not
            // clamp it from below, so -72 dB reads -72 while the bar sits at the bottom.
            slowBar.IsVisible = !double.IsNaN(slowVolumeDb) && !double.IsNegativeInfinity(slowVolumeDb);
            slowBar.Value = DbToBar(ClampDb(slowVolumeDb));
            slowBar.Label = slowBar.IsVisible ? FormattableString.Invariant($"{Math.Min(0, slowVolumeDb):F0} dB") : null;

            var fastBar = barPlot.Bars[1];
            fastBar.IsVisible = !double.IsNaN(fastVolumeDb) && !double.IsNegativeInfinity(fastVolumeDb);
            fastBar.Value = DbToBar(ClampDb(fastVolumeDb));

            // The whole bar plot is hidden only when both bars are hidden; this overrides the
            // IsVisible set above.
            barPlot.IsVisible = slowBar.IsVisible || fastBar.IsVisible;

            var nowUtc = now.ToUniversalTime();

            var clippingRect = (Rectangle)this.levelPlot.Plot.PlottableList[0];
            // Clipping hold: a clip at t = 0 followed by a non-clipping update at 0.5 s keeps the
            // rectangle shown; an update at 1.1 s hides it. The time must be strictly more than
            // 1000 ms.
            if (isClipping)
            {
                this.lastClippingTime = nowUtc;
                clippingRect.IsVisible = true;
            }
            else
            {
                if ((nowUtc - this.lastClippingTime) > KeepClippingDisplayedDuration)
                {
                    clippingRect.IsVisible = false;
                }
            }
        }

        /// <remarks>Call from UI.</remarks>
        private void HidePlotBar_CallFromUI()
        {
            ((BarPlot)this.levelPlot.Plot.PlottableList[1]).IsVisible = false;
            ((Rectangle)this.levelPlot.Plot.PlottableList[0]).IsVisible = false;
            // Forgets the last clipping time, so no hold carries over once the bars are shown
            // again.
            this.lastClippingTime = DateTime.MinValue;
        }

        /// <remarks>Call from UI.</remarks>
        private void SetBarPlotTriggerLinePosition_CallFromUI(double volumeDb)
        {
            // Before InitBarPlot_CallFromUI has added all three plottables, there is no line to
            // move.
            if (this.levelPlot.Plot.PlottableList.Count < 3) return;

            // For example, a slider value of -20 dB puts the line at height 40.
            var volumeBarValue = DbToBar(volumeDb);

            var triggerLine = (LinePlot)this.levelPlot.Plot.PlottableList[2]; // see InitBarPlot_CallFromUI
            triggerLine.Start = new Coordinates(triggerLine.Start.X, volumeBarValue);
            triggerLine.End = new Coordinates(triggerLine.End.X, volumeBarValue);
        }

        private void InitSlider_CallFromUI()
        {
            // The handler is detached while Minimum and Maximum change, because WPF may coerce
            // Value then. That would otherwise write a coerced level to the view model and the
            // settings before the stored value is restored.
            this.slider.ValueChanged -= this.slider_ValueChanged;
            try
            {
                this.slider.Minimum = MinVolumeDb;
                this.slider.Maximum = 0;
            }
            finally
            { 
                this.slider.ValueChanged += this.slider_ValueChanged;
            }

            this.slider.SmallChange = 1;
            // 60 dB range / 10 gives 6 dB per large step.
            this.slider.LargeChange = ((this.slider.Maximum - this.slider.Minimum) / 10.0);
            this.slider.IsDirectionReversed = false;

            // Restores the last stored trigger level, or 0 dB without a view model. If the value
            // differs, ValueChanged fires and updates the settings and the trigger line.
            var val = this.VM?.LastSliderValueDb_ThreadSafe ?? 0;
            this.slider.Value = val;

            this.VM?.UpdateTriggerWarningLabelVisibility_CallFromUI();

            // Loaded runs again on every reload, so the handler is detached before it is attached.
            this.sliderTimer.Tick -= this.SliderTimer_Tick;
            this.sliderTimer.Tick += this.SliderTimer_Tick;
        }

        /// <summary>
        /// The slider value is the trigger level in dB.
        /// </summary>
        private double CurrentSliderValueDb_CallFromUI => this.slider.Value;

        private static DispatcherTimer CreateSliderTimer(UserControl ctrl)
        {
            // No interval is set here; the constructor copies the meter timer's interval.
            return new DispatcherTimer(DispatcherPriority.Background, ctrl.Dispatcher);
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Event handler")]
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                var val = this.CurrentSliderValueDb_CallFromUI;

                // The level goes both to the view model's thread-safe property and to the app
                // settings.
                this.VM!.LastSliderValueDb_ThreadSafe = val;
                AppSettings.Current.TriggerLevelDB = val!;

                this.SetBarPlotTriggerLinePosition_CallFromUI(val!);
                // Queues a redraw so that the next meter tick draws the moved line, even when no
                // audio levels arrive.
                this.ScheduleVolumePlotUpdate_RedrawOnly();

                // Stop then Start restarts the interval, so the timer fires only 100 ms after the
                // last change.
                this.sliderTimer.Stop();
                this.sliderTimer.Start();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Event handler")]
        private void SliderTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Stopped at once, so each burst of slider changes gives one refresh and one
                // warning-label update.
                this.sliderTimer.Stop();
                this.levelPlot.Refresh();
                this.VM!.UpdateTriggerWarningLabelVisibility_CallFromUI();
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Event handler")]
        private void slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                // One wheel notch (delta 120) moves one SmallChange, 1 dB; a delta of -240 lowers
                // the level by 2 dB. The slider keeps the value within its range.
                var deltaScrolls = e.Delta / (double)120;
                this.slider.Value += this.slider.SmallChange * deltaScrolls;
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Event handler")]
        private void levelPlot_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Turning the wheel over the meter moves the trigger level as well.
            this.slider_PreviewMouseWheel(sender, e);
        }

        /// <remarks>Call from UI.</remarks>
        private void InitSignalPlot_CallFromUI()
        {
            // Applies the shared setup to this control's trigger signal plot.
            InitSignalPlot_CallFromUI(this.triggerSignalPlot);
        }

        /// <remarks>Call from UI.</remarks>
        internal static void InitSignalPlot_CallFromUI(WpfPlot wpfPlot)
        {
            wpfPlot.Plot.Clear();
            wpfPlot.UserInputProcessor.Disable();
            wpfPlot.Plot.ScaleFactor = MainWindow.GetScottPlotScaleFactor(wpfPlot);

            // hide y-axes and make room for plot legend
            wpfPlot.Plot.Axes.Left.TickLabelStyle.IsVisible = false;
            wpfPlot.Plot.Axes.Left.MajorTickStyle.Length = 0;
            wpfPlot.Plot.Axes.Left.MinorTickStyle.Length = 0;
            // Default limits shown until a signal is plotted.
            wpfPlot.Plot.Axes.SetLimitsX(0, 50);
            wpfPlot.Plot.Axes.SetLimitsY(-1, +1);

            // adjust x axis tick font size
            var tickFontSize = (float)wpfPlot.FindResource("PlotAxisFontSize");
            wpfPlot.Plot.Axes.Bottom.TickLabelStyle.FontSize = tickFontSize;

            // Remove padding for 'samples' letter slot and tick row
            var leftAsAxisBase = (ScottPlot.AxisPanels.AxisBase)wpfPlot.Plot.Axes.Left;
            leftAsAxisBase.EmptyLabelPadding = new ScottPlot.PixelPadding(0);
            leftAsAxisBase.PaddingBetweenTickAndAxisLabels = new ScottPlot.PixelPadding(0);
            leftAsAxisBase.PaddingOutsideAxisLabels = new ScottPlot.PixelPadding(0);
            leftAsAxisBase.LabelPixelPadding = new ScottPlot.PixelPadding(0);
            // With MaxTickCount 0 no y ticks are generated.
            leftAsAxisBase.TickGenerator.MaxTickCount = 0;
            leftAsAxisBase.TickLabelStyle.Padding = 0;
            leftAsAxisBase.TickLabelStyle.PixelPadding = new ScottPlot.PixelPadding(0);

            // Remove the 'samples' letter
            leftAsAxisBase.LabelStyle.IsVisible = false;
            leftAsAxisBase.LabelStyle.FontSize = 0;
            leftAsAxisBase.LabelStyle.Padding = 0;
            leftAsAxisBase.LabelStyle.PixelPadding = new ScottPlot.PixelPadding(0);

            wpfPlot.Refresh();
        }

        /// <remarks>Call from UI.</remarks>
        private void ClearTriggerSignalPlot_CallFromUI()
        {
            ClearTriggerSignalPlot_CallFromUI(this.triggerSignalPlot);
        }

        /// <remarks>Call from UI.</remarks>
        internal void SetTriggerSignalPlot_CallFromUI(float[]? signalBuffer, int sampleRate)
        {
            SetTriggerSignalPlot_CallFromUI(this.triggerSignalPlot, signalBuffer, sampleRate);
        }

        /// <remarks>Call from UI.</remarks>
        internal static void ClearTriggerSignalPlot_CallFromUI(WpfPlot wpfPlot)
        {
            // Clearing draws with no buffer; the sample rate is then unused.
            SetTriggerSignalPlot_CallFromUI(wpfPlot, null, 0);
        }

        /// <remarks>Call from UI.</remarks>
        internal static void SetTriggerSignalPlot_CallFromUI(WpfPlot wpfPlot, float[]? signalBuffer, int sampleRate)
        {
            // Clear removes the previous signal and legend content, so each call draws from
            // scratch.
            wpfPlot.Plot.Clear();
            wpfPlot.Plot.ScaleFactor = MainWindow.GetScottPlotScaleFactor(wpfPlot);

            // A null or empty buffer only hides the legend.
            if (signalBuffer?.Length > 0)
            {
                double singleSampleDurationMS = AudioBuffer.SingleSampleDurationMS(sampleRate);
                // The x value of sample i is i times the duration of one sample in ms.
                var xs = Enumerable.Range(0, signalBuffer.Length).Select(i => singleSampleDurationMS * i).ToArray();
                wpfPlot.Plot.Add.SignalXY(xs, signalBuffer);

                // The y limits are symmetric around zero from the largest absolute sample. For
                // example, a max of 0.3 and a min of -0.5 give -0.5 to +0.5.
                var absMax = Math.Max(Math.Abs(signalBuffer.Max()), Math.Abs(signalBuffer.Min()));
                var rightMost = xs.Last();
                wpfPlot.Plot.Axes.SetLimits(
                    left: 0,
                    right: rightMost,
                    bottom: -absMax,
                    top: +absMax);

                // The legend shows the duration as length × sample duration and the peak amplitude
                // in dB, both with 0 decimals.
                var (signalDurationMS, signalAmplitudeDb) =
                    (LumberSampleViewModel.ToString(signalBuffer.Length * singleSampleDurationMS, 0),
                     LumberSampleViewModel.ToString(AudioBuffer.ToVolumeDb(absMax), 0));

                wpfPlot.Plot.Legend.IsVisible = true;
                var legendFontSize = (float)wpfPlot.FindResource("PlotLegendNormalFontSize");
                wpfPlot.Plot.ShowLegend([
                    new LegendItem { LabelText = $"t = {signalDurationMS} ms", LabelFontSize = legendFontSize },
                    new LegendItem { LabelText = $"A = {signalAmplitudeDb} dB", LabelFontSize = legendFontSize } ], Alignment.LowerRight);
                // This assignment after ShowLegend sets the final place to upper right; a zero
                // symbol width leaves text only.
                wpfPlot.Plot.Legend.Alignment = Alignment.UpperRight;
                wpfPlot.Plot.Legend.SymbolPadding = 0;
                wpfPlot.Plot.Legend.SymbolWidth = 0;
                wpfPlot.Plot.Legend.Padding = new PixelPadding(5);
            }
            else
            {
                wpfPlot.Plot.Legend.IsVisible = false;
            }

            wpfPlot.Refresh();
        }

        /// <remarks>Call from UI.</remarks>
        private void ClearFftPlot_CallFromUI()
        {
            this.fftPlot.UserInputProcessor.Disable();
            // The null arguments make the notify call return at its guard, so the results view
            // model is not touched.
            this.SetFftPlot_CallFromUI(null);
            this.NotifyPeakFrequencyChanged_CallFromUI(null, null, 0, null);
        }

        /// <remarks>Call from UI.</remarks>
        private void SetFftPlot_CallFromUI(AudioPeakDetector.Result? fft)
        {
            SetFftPlot_CallFromUI(this.fftPlot, fft);
        }

        /// <remarks>Call from UI.</remarks>
        internal static void SetFftPlot_CallFromUI(WpfPlot wpfPlot, AudioPeakDetector.Result? fft)
        {
            // Clear removes earlier plottables, and the axis styling is applied again on every
            // call.
            wpfPlot.Plot.Clear();
            wpfPlot.UserInputProcessor.Disable();
            wpfPlot.Plot.ScaleFactor = MainWindow.GetScottPlotScaleFactor(wpfPlot);
            // hide y-axes and make room for plot legend
            wpfPlot.Plot.Axes.Left.TickLabelStyle.IsVisible = false;
            wpfPlot.Plot.Axes.Left.MajorTickStyle.Length = 0;
            wpfPlot.Plot.Axes.Left.MinorTickStyle.Length = 0;
            wpfPlot.Plot.Axes.SetLimitsX(0, 50);
            wpfPlot.Plot.Axes.SetLimitsY(-1, +1);

            // Remove padding for 'samples' letter slot and tick row
            var leftAsAxisBase = (ScottPlot.AxisPanels.AxisBase)wpfPlot.Plot.Axes.Left;
            leftAsAxisBase.EmptyLabelPadding = new ScottPlot.PixelPadding(0);
            leftAsAxisBase.PaddingBetweenTickAndAxisLabels = new ScottPlot.PixelPadding(0);
            leftAsAxisBase.PaddingOutsideAxisLabels = new ScottPlot.PixelPadding(0);
            leftAsAxisBase.LabelPixelPadding = new ScottPlot.PixelPadding(0);
            leftAsAxisBase.TickGenerator.MaxTickCount = 0;
            leftAsAxisBase.TickLabelStyle.Padding = 0;
            leftAsAxisBase.TickLabelStyle.PixelPadding = new ScottPlot.PixelPadding(0);

            // Remove the 'samples' letter
            leftAsAxisBase.LabelStyle.IsVisible = false;
            leftAsAxisBase.LabelStyle.FontSize = 0;
            leftAsAxisBase.LabelStyle.Padding = 0;
            leftAsAxisBase.LabelStyle.PixelPadding = new ScottPlot.PixelPadding(0);

            // adjust x axis tick font size
            var tickFontSize = (float)wpfPlot.FindResource("PlotAxisFontSize");
            wpfPlot.Plot.Axes.Bottom.TickLabelStyle.FontSize = tickFontSize;

            // Draws the spectrum only when there are magnitudes; otherwise only the legend is
            // hidden.
            if (fft?.Magnitude?.Length > 0)
            {
                _ = wpfPlot.Plot.Add.ScatterLine(fft!.Freq, fft!.Magnitude);
                // The shaded span marks the peak search range between its min and max frequency in
                // Hz.
                _ = wpfPlot.Plot.Add.HorizontalSpan(fft!.SearchRangeMinFreqHz, fft!.SearchRangeMaxFreqHz, color: ScottPlot.Color.FromHex("#4F9E4F").WithAlpha(0.18));

                var plotMagMax = fft!.Magnitude.Max();

                var peakFreqYMargin = 0.05;

                // The y top is 1.1 × the larger of the plotted maximum and the peak magnitude. The
                // marker sits 5% of that above the peak, capped at 98%. For example, both equal to
                // 2 give a top of 2.2 and a marker at min(2.11, 2.156) = 2.11.
                var yLimAbs = Math.Max(plotMagMax, fft!.PeakMagnitude) * 1.1;

                var peakFreqYPosAbs = Math.Min(
                    fft!.PeakMagnitude + peakFreqYMargin * yLimAbs,
                    yLimAbs * 0.98);

                _ = wpfPlot.Plot.Add.Marker(fft!.PeakFrequencyHz, peakFreqYPosAbs, MarkerShape.Asterisk, size: 10, color: ScottPlot.Colors.Red);
                // x spans 0 to the highest frequency bin, and y spans 0 to the computed top.
                wpfPlot.Plot.Axes.SetLimits(
                    left: 0,
                    right: fft!.Freq.Max(),
                    bottom: 0,
                    top: yLimAbs);

                // The amplitude is the dB value of the plotted maximum scaled by
                // AmplitudeCorrection; all values have 0 decimals.
                var (peakFreqHzStr, ampStr, snrDbStr) =
                    (LumberSampleViewModel.ToString(fft!.PeakFrequencyHz, 0) + " Hz",
                     LumberSampleViewModel.ToString(AudioBuffer.ToVolumeDb(plotMagMax * fft!.AmplitudeCorrection), 0),
                     LumberSampleViewModel.ToString(fft!.SNR_dB, 0));

                wpfPlot.Plot.Legend.IsVisible = true;
                var legendFontSize = (float)wpfPlot.FindResource("PlotLegendNormalFontSize");
                wpfPlot.Plot.ShowLegend([
                    new LegendItem { LabelText = peakFreqHzStr, LabelFontColor = Colors.Red, LabelFontSize = (float)wpfPlot.FindResource("PlotLegendFrequencyFontSize"), LabelBold = true },
                    new LegendItem { LabelText = $"A = {ampStr} dB", LabelFontSize = legendFontSize },
                    new LegendItem { LabelText = $"SNR = {snrDbStr} dB", LabelFontSize = legendFontSize }], Alignment.LowerRight);
                wpfPlot.Plot.Legend.Alignment = Alignment.UpperRight;
                wpfPlot.Plot.Legend.SymbolPadding = 0;
                wpfPlot.Plot.Legend.SymbolWidth = 0;
                wpfPlot.Plot.Legend.Padding = new PixelPadding(5);
                wpfPlot.Plot.Legend.InterItemPadding = new PixelPadding(0);
            }
            else
            {
                wpfPlot.Plot.Legend.IsVisible = false;
            }

            wpfPlot.Refresh();
        }

        /// <remarks>Call from UI.</remarks>
        internal static void SetFftSearchRange_CallFromUI(TextBlock textBlock, AppSettings settings, AudioPeakDetector.Result? fft)
        {
            // Without a result the text block gets the not-available text; otherwise it gets the
            // result's search range.
            if (fft is null)
            {
                AudioLevelViewModel.GetFFTSearchRangeString_NA(textBlock);
            }
            else
            {
                AudioLevelViewModel.GetFFTSearchRangeString(textBlock, fft.SearchRangeMinFreqHz, fft.SearchRangeMaxFreqHz, settings);
            }
        }

        /// <summary>
        /// Returns at once if a calculation is still pending. Otherwise peak detection runs on the
        /// thread pool, and the UI part is handed to the dispatcher at Background priority. The
        /// flag is cleared in that part's finally, or in the catch below if the calculation or the
        /// hand-off throws.
        /// </summary>
        internal async void BeginSetTriggerAndFftPlotsAsync(
            UnitsNet.Length woodSampleLength,
            float[] signalBuffer, WaveFormat waveFormat,
            float[] rawSignalSamples, int rawSampleRate,
            AppSettings settings)
        {
            // A request made while another is pending is dropped, not queued.
            if (!this.TrySetIsCalculatingFft()) return;

            try
            {
                var fftResult = await Task.Run(() =>
                {
                    return AudioPeakDetector.CalculateFrom(
                        woodSampleLength,
                        signalBuffer, waveFormat,
                        settings);
                });
                // The flag stays set until this delegate runs, so no new calculation can start
                // while a result still waits for the UI.
                PropertyChangedBase.BeginInvokeIfRequired(() =>
                {
                    try
                    {
                        // Storing the result triggers the plot redraw through
                        // AudioLevelVM_PropertyChanged when the view model raises PropertyChanged
                        // for it.
                        if (this.VM is not null) this.VM.LastFftResult = (fftResult, settings);
                        this.NotifyPeakFrequencyChanged_CallFromUI(fftResult, rawSignalSamples, rawSampleRate, settings);
                    }
                    catch (Exception ex)
                    {
                        MainWindow.HandleException(ex);
                    }
                    finally
                    {
                        this.TryClearIsCalculatingFft();
                    }
                }, DispatcherPriority.Background);
            }
            catch
            {
                // Clears the flag before rethrowing, so later requests are not blocked.
                this.TryClearIsCalculatingFft();
                throw;
            }
        }

        private void NotifyPeakFrequencyChanged_CallFromUI(AudioPeakDetector.Result? fftResult, float[]? rawSamples, int sampleRate, AppSettings? settings)
        {
            // Without a main window view model or a results view model nothing is reported.
            var resultsVm = MainWindow.Instance?.VM?.ResultsVM;
            if (resultsVm is null) return;
            // All inputs are required; a null result, null or empty raw samples, or null settings
            // skip the report.
            if (fftResult is null || rawSamples is null || rawSamples.Length == 0 || settings is null) return;
            resultsVm.OnPeakFrequencyDetected_CallFromUI(fftResult, rawSamples, sampleRate, settings);
        }

        private bool TrySetIsCalculatingFft()
        {
            // The 0→1 swap succeeds for only one caller until the flag is cleared.
            return Interlocked.CompareExchange(ref _isCalculatingFft, 1, 0) == 0;
        }

        private bool TryClearIsCalculatingFft()
        {
            // The 1→0 swap returns false if the flag is already clear, so a second clear has no
            // effect.
            return Interlocked.CompareExchange(ref _isCalculatingFft, 0, 1) == 1;
        }

        internal void OnProjectChanged_CallFromUI(bool isNewProject)
        {
            // Redraws the plots from the current view model's last FFT result.
            this.OnLastFftResultChanged();

            // For a project that is not new, microphone listening is switched off.
            if (!isNewProject) this.VM!.SetIsMicrophoneListening_CallFromUI(false);
        }

        /// <summary>
        /// One queued meter update. RedrawOnly entries carry zero levels and only force a refresh.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Instantiated when the UI is loaded.")]
        private record VolumePlotUpdateParams(
            DateTime UtcNow,
            double SlowVolumeDb,
            double FastVolumeDb,
            bool IsClipping,
            bool RedrawOnly);
    }
}
