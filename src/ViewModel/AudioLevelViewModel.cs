/*
 * Holds the UI state of an audio level panel: the channel names offered and the one selected,
 * whether the microphone is listening, whether the trigger warning label shows, and the last peak
 * detection result. The selected name also stands for the channel choice, which UseLeftChannel
 * reads back by comparing it with the first entry. Language changes come in through the weak
 * handler and are sent to the dispatcher, where the names are rebuilt without losing the
 * left/right choice. The trigger level and the listening flag go through Interlocked so other
 * threads can read them, while the _CallFromUI methods expect the UI thread.
 */
using Zennorio.WPF.Utils;
using PortableLumberGrader.Model;
using PortableLumberGrader.Model.Audio;
using System;
using System.Threading;
using System.Windows.Documents;
using PortableLumberGrader.View;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Material.Icons;
using Zennorio.Utils;

namespace PortableLumberGrader.ViewModel;

public class AudioLevelViewModel : PropertyChangedBase, WpfUtils.IWeakLanguageChangedHandler
{
    #region Care: calls from UI thread ONLY

    public AudioLevelViewModel()
    {
        // This must run first: it fills stereoChannelNames and monoChannelNames, and the next call
        // would index null arrays without them. Here it starts in mono with the mono name
        // selected, so the next call changes nothing.
        UpdateChannelNameTranslations_CallFromUI();
        SetChannelAvailability_CallFromUI(true, false);

        MicrophoneButtonCommand = new(OnMicrophoneButtonClicked);

        WpfUtils.Register(this);
    }

    #endregion

    #region Audio source selection

    private string[] _channelNames;

    public string[] ChannelNames
    {
        get => _channelNames;
    }

    /// <summary>
    /// Returns true only when the content changed, so callers can reset the selection just then.
    /// CanChangeChannel is raised too because it is derived from the count.
    /// </summary>
    private bool SetChannelNames(string[] newNames)
    {
        if (ArrayEquals(_channelNames, newNames, StringComparison.Ordinal))
            return false;

        _channelNames = newNames;

        RaisePropertyChanged(nameof(ChannelNames));
        RaisePropertyChanged(nameof(CanChangeChannel));

        return true;
    }

    /// <returns>
    /// True if the content of the arrays are the same. Does not compare by array reference.
    /// </returns>
    private static bool ArrayEquals(string[] x, string[] y, StringComparison comparison)
    {
        // Also covers both arrays being null, so two nulls count as equal and one null against an
        // array counts as different.
        if (x == y)
            return true;

        if ((x == null) != (y == null))
            return false;

        if (x.Length != y.Length)
            return false;

        for (int i = 0; i < x.Length; i++)
            if (!string.Equals(x[i], y[i], comparison))
                return false;

        return true;
    }

    private string _selectedChannelName;

    public string SelectedChannelName
    {
        get => _selectedChannelName;
        set
        {
            if (string.Equals(value, _selectedChannelName, StringComparison.Ordinal))
                return;

            _selectedChannelName = value;

            RaisePropertyChanged(nameof(SelectedChannelName));
        }
    }

    public bool CanChangeChannel
    {
        // A null array lifts to null, which compares as false; two stereo names give true and one
        // mono name gives false.
        get => ChannelNames?.Length > 1;
    }

    private string[] stereoChannelNames;
    private string[] monoChannelNames;

    private void UpdateChannelNameTranslations_CallFromUI()
    {
        // Both values are read before the arrays are rebuilt, since UseLeftChannel compares
        // against the old names and would stop matching once they are replaced by new
        // translations.
        bool hasStereo = ChannelNames?.Length == 2;
        bool useLeft = UseLeftChannel;

        stereoChannelNames = new[] { Translations.Get(nameof(AudioLevelView), "Channel_Left"), Translations.Get(nameof(AudioLevelView), "Channel_Right") };
        monoChannelNames = new[] { Translations.Get(nameof(AudioLevelView), "Channel_Mono") };

        // update the channel names themselves
        SetChannelNames(hasStereo ? stereoChannelNames : monoChannelNames);

        // now select our old selected channel again, with a potentially new name
        if (hasStereo && useLeft)
            SelectedChannelName = stereoChannelNames[0];
        else if (hasStereo && !useLeft)
            SelectedChannelName = stereoChannelNames[1];
        else
            SelectedChannelName = monoChannelNames[0];
    }

    internal void SetChannelAvailability_CallFromUI(bool hasLeftChannel, bool hasRightChannel)
    {
        if (hasLeftChannel && hasRightChannel)
        {
            // The selection is reset to the first entry only when the list changed or nothing is
            // selected, so a right channel choice survives a repeated stereo report.
            if (SetChannelNames(stereoChannelNames) || SelectedChannelName == null)
                SelectedChannelName = stereoChannelNames[0];
        }
        else
        {
            if (SetChannelNames(monoChannelNames) || SelectedChannelName == null)
                SelectedChannelName = monoChannelNames[0];
        }
    }

    internal bool UseLeftChannel
    {
        // In mono the only name sits at index 0, so this is true there as well.
        get => string.Equals(ChannelNames?[0], SelectedChannelName, StringComparison.Ordinal);
    }

    #endregion

    #region WpfUtils.IWeakLanguageChangedHandler

    public void OnLanguageChanged()
    {
        // The handler may be called from any thread, so the work is queued at Background priority,
        // and exceptions go to the shared handler because nothing upstream would catch them on the
        // dispatcher.
        PropertyChangedBase.BeginInvokeIfRequired(
            () =>
            {
                try
                {
                    UpdateChannelNameTranslations_CallFromUI();
                    // The warning text is built from translations, so it must be re-read after a
                    // language change.
                    RaisePropertyChanged(nameof(TriggerWarningText));
                }
                catch (Exception ex)
                {
                    MainWindow.HandleException(ex);
                }
            },
            DispatcherPriority.Background);
    }

    #endregion

    #region Trigger level & warnings

    internal double LastSliderValueDb_ThreadSafe
    {
        // Exchanging 0 for 0 reads the double atomically without changing it, which a plain read
        // of a 64-bit value does not promise on every platform.
        get => Interlocked.CompareExchange(ref _lastSliderValueDb_ThreadSafe, 0, 0);
        set => Interlocked.Exchange(ref _lastSliderValueDb_ThreadSafe, value);
    }
    /// <remarks>
    /// Initialized once at the beginning from UI thread. Afterwards, it must never be accessed directly; use only using Interlocked.
    /// Note: 0.0 equals min/off/disabled.
    /// </remarks>
    double _lastSliderValueDb_ThreadSafe = AppSettings.Current.TriggerLevelDB;


    private bool _isTriggerWarningLabelVisible = false;
    public bool IsTriggerWarningLabelVisible
    {
        get => _isTriggerWarningLabelVisible;
        private set {
            if (_isTriggerWarningLabelVisible == value)
                return;

            _isTriggerWarningLabelVisible = value;

            RaisePropertyChanged(nameof(IsTriggerWarningLabelVisible));
        }
    }

    public string TriggerWarningText
    {
        get => !IsMicrophoneListening
            ? Translations.Get(nameof(AudioLevelView), "triggerOffWarningLabel")
            : Translations.Get(nameof(AudioLevelView), "triggerLevelZeroWarningLabel");
    }

    #endregion

    #region Microphone button

    /// <summary>
    /// Kept as an int (1 or 0) so Interlocked can be used on it.
    /// </summary>
    int _isMicrophoneListening;

    public bool IsMicrophoneListening
    {
        get => Interlocked.CompareExchange(ref _isMicrophoneListening, 0, 0) != 0;
    }

    internal void SetIsMicrophoneListening_CallFromUI(bool newValue)
    {
        // Exchange returns the previous value, so the write and the check that it changed happen
        // as one atomic step.
        bool oldValue = Interlocked.Exchange(ref _isMicrophoneListening, newValue ? 1 : 0) != 0;

        if (newValue == oldValue)
            return;

        // Visibility depends on the new listening state, so it is recomputed before the
        // notifications go out.
        UpdateTriggerWarningLabelVisibility_CallFromUI();

        RaisePropertyChanged(nameof(IsMicrophoneListening));
        RaisePropertyChanged(nameof(MicrophoneButtonIcon));
        RaisePropertyChanged(nameof(TriggerWarningText));
    }

    public MaterialIconKind MicrophoneButtonIcon => IsMicrophoneListening ? MaterialIconKind.Microphone : MaterialIconKind.MicrophoneOff;

    internal void UpdateTriggerWarningLabelVisibility_CallFromUI()
    {
        // Any level at or above 0 dB counts as off: at -30 dB while listening the label is hidden,
        // at 0 dB it shows.
        bool isTriggerLevelOff = LastSliderValueDb_ThreadSafe >= 0.0;
        IsTriggerWarningLabelVisible = isTriggerLevelOff || !IsMicrophoneListening;
    }

    public DelegateCommand MicrophoneButtonCommand { get; }

    private void OnMicrophoneButtonClicked()
    {
        try
        {
            SetIsMicrophoneListening_CallFromUI(!IsMicrophoneListening);
        }
        catch (Exception ex)
        {
            MainWindow.HandleException(ex);
        }
    }

    #endregion

    #region Peak detection result

    /// <summary>
    /// Static, so every instance and every text block built below share this one brush.
    /// </summary>
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(62, 153, 62));

    private (AudioPeakDetector.Result, AppSettings) _lastFftResult = (null, null);

    internal static void GetFFTSearchRangeString_NA(TextBlock textBlock)
    {
        textBlock.Inlines.Clear();
        textBlock.Inlines.Add(new Run($"{Translations.Get(nameof(AudioLevelView), "peakDetection")}: N/A"));
    }

    internal static void GetFFTSearchRangeString(
        TextBlock textBlock,
        double searchRangeMinHz, double searchRangeMaxHz,
        AppSettings settings)
    {
        textBlock.Inlines.Clear();
        textBlock.Inlines.Add(new Run($"{Translations.Get(nameof(AudioLevelView), "peakDetection")}: "));
        // The values are rounded before formatting; Math.Round rounds halves to even, so 440.5
        // shows as 440 Hz and 441.5 as 442 Hz.
        textBlock.Inlines.Add(new Run(string.Format(WpfUtils.NumberCulture, "{0:F0} Hz – {1:F0} Hz",
            Math.Round(searchRangeMinHz),
            Math.Round(searchRangeMaxHz))){ Foreground = GreenBrush, FontWeight = FontWeights.Medium });

        textBlock.Inlines.Add(new Run(string.Format(WpfUtils.NumberCulture, " ({0}\u202Fm/s – {1}\u202Fm/s)",
            Math.Round(settings.FFTSearchRange_MinVelocityMps),
            Math.Round(settings.FFTSearchRange_MaxVelocityMps))));
    }

    internal (AudioPeakDetector.Result Result, AppSettings Settings) LastFftResult
    {
        get => _lastFftResult;
        set
        {
            // No equality check, so every assignment notifies even when the same tuple is set
            // again.
            _lastFftResult = value;

            RaisePropertyChanged(nameof(LastFftResult));
        }
    }

    internal void RaiseLastFftResultChanged()
    {
        // Lets callers send the change notification without assigning a new tuple.
        RaisePropertyChanged(nameof(LastFftResult));
    }

    #endregion

}
