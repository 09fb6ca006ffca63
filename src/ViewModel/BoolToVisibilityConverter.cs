/*
 * Maps a bool to the TrueVisibility or FalseVisibility value set on the converter; ConvertBack
 * throws NotSupportedException, so bindings through it only convert toward the view.
 */
using static System.Math;
using System;
using System.Windows;

namespace PortableLumberGrader.ViewModel
{
    public class BoolToVisibilityConverter : SimpleValueConverterBase<bool, Visibility>
    {
        public Visibility TrueVisibility { get; set; }
        public Visibility FalseVisibility { get; set; }

        protected override Visibility Convert(bool value) =>
            value ? TrueVisibility : FalseVisibility;

        protected override bool ConvertBack(Visibility value) =>
            throw new NotSupportedException();
    }
}
