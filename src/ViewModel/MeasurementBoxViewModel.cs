/*
 * Holds the text and the OK, Error or Disabled state of a measurement box, and derives its
 * background brush from that state; it starts Disabled.
 */
using System;
using System.Windows.Media;

namespace PortableLumberGrader.ViewModel
{
    public class MeasurementBoxViewModel : PropertyChangedBase
    {
        private readonly Brush errorBrush;
        private readonly Brush disabledBrush;

        /// <summary>
        /// Null brushes make the Error and Disabled states fall back to Red and LightGray.
        /// </summary>
        public MeasurementBoxViewModel(Brush errorBrush = null, Brush disabledBrush = null)
        {
            this.errorBrush = errorBrush;
            this.disabledBrush = disabledBrush;
        }

        private BoxState _state = BoxState.Disabled;
        public BoxState State
        {
            get => _state;
            set
            {
                if (_state == value)
                    return;
                _state = value;
                RaisePropertyChanged(nameof(State));
                // BackgroundBrush is computed from State, so its change is raised here as well.
                RaisePropertyChanged(nameof(BackgroundBrush));
            }
        }

        /// <summary>
        /// OK always uses LightGreen; a State value outside the enum throws.
        /// </summary>
        public Brush BackgroundBrush => State switch
        {
            BoxState.OK => Brushes.LightGreen,
            BoxState.Error => errorBrush ?? Brushes.Red,
            BoxState.Disabled => disabledBrush ?? Brushes.LightGray,
            _ => throw new Exception($"Unknown state: {State}!"),
        };

        private string _text;
        public string Text
        {
            get => _text;
            set
            {
                if (string.Equals(_text, value, StringComparison.Ordinal))
                    return;
                _text = value;
                RaisePropertyChanged(nameof(Text));
            }
        }

        public enum BoxState
        {
            OK,
            Error,
            Disabled,
        }
    }
}
