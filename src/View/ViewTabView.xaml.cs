/*
 * Shows the trigger signal plot, the FFT plot and the FFT search range for the measurement
 * selected in the main view model's measurements table. The constructor starts all three in their
 * empty state. Each DataContext change moves the PropertyChanged subscription from the old
 * MainViewModel's table to the new one and caches that model. A SelectedMeasurement change
 * re-reads the cached model and redraws the displays, or clears them when nothing is selected.
 */
using PortableLumberGrader.Model.Audio;
using PortableLumberGrader.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PortableLumberGrader.View
{
    /// <summary>
    /// ViewTabView.xaml の相互作用ロジック
    /// </summary>
    public partial class ViewTabView : UserControl
    {
        /// <summary>
        /// Holds the previous DataContext because the handler reads DataContext directly, so the
        /// old subscription can still be removed.
        /// </summary>
        private object currDataContext = null;
        private MainViewModel mainVM = null;

        public ViewTabView()
        {
            InitializeComponent();
            // The plot is initialized before it is cleared, and the null result and settings give
            // the same displays as when no measurement is selected.
            AudioLevelView.InitSignalPlot_CallFromUI(triggerSignalPlot);
            AudioLevelView.ClearTriggerSignalPlot_CallFromUI(triggerSignalPlot);
            AudioLevelView.SetFftPlot_CallFromUI(fftPlot, (AudioPeakDetector.Result)null);
            AudioLevelView.SetFftSearchRange_CallFromUI(fftSearchRangeTextBlock, null, null);
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                OnDataContextChanged(currDataContext, this.DataContext);
                currDataContext = this.DataContext;
            }
            catch (Exception ex)
            {
                MainWindow.HandleException(ex);
            }
        }

        private void OnDataContextChanged(object oldDataContext, object newDataContext)
        {
            if (oldDataContext is MainViewModel oldMainVM)
            {
                // Unsubscribing stops a replaced table from redrawing these plots and from keeping
                // this control reachable through its event.
                oldMainVM.MeasurementsTableVM.PropertyChanged -= MeasurementsTableVM_PropertyChanged;
            }
            if (newDataContext is MainViewModel newMainVM)
            {
                newMainVM.MeasurementsTableVM.PropertyChanged += MeasurementsTableVM_PropertyChanged;
                this.mainVM = newMainVM;
            }
            else
            {
                this.mainVM = null;
            }
        }

        private void MeasurementsTableVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!String.Equals(e.PropertyName, nameof(MeasurementsTableViewModel.SelectedMeasurement))) { return; }

            // The selection is read from the cached model rather than from the sender, and a null
            // at any step counts as no selection.
            var selectedMeasurementVM = this.mainVM?.MeasurementsTableVM?.SelectedMeasurement;

            // シグナルプロット作成
            if (selectedMeasurementVM == null)
            {
                AudioLevelView.ClearTriggerSignalPlot_CallFromUI(triggerSignalPlot);
            }
            else
            {
                // A selected measurement must carry an FftResult, whose signal buffer is plotted
                // at its wave format's sample rate.
                AudioLevelView.SetTriggerSignalPlot_CallFromUI(triggerSignalPlot, selectedMeasurementVM.FftResult.SignalBuffer, selectedMeasurementVM.FftResult.SignalWaveFormat.SampleRate);
            }

            // FFTプロット作成
            AudioLevelView.SetFftPlot_CallFromUI(fftPlot, selectedMeasurementVM?.FftResult);

            // FFT検索範囲
            AudioLevelView.SetFftSearchRange_CallFromUI(fftSearchRangeTextBlock, selectedMeasurementVM?.Settings, selectedMeasurementVM?.FftResult);
        }
    }
}
