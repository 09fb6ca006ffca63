/*
 * Converts a bool to TrueBrush or FalseBrush; ConvertBack throws NotSupportedException, so the
 * converter only works toward the view.
 */
using static System.Math;
using System;
using System.Windows.Media;

namespace PortableLumberGrader.ViewModel
{
    public class BoolToBrushConverter : SimpleValueConverterBase<bool, Brush>
    {        
        public Brush TrueBrush { get; set; }
        public Brush FalseBrush { get; set; }

        protected override Brush Convert(bool value) =>
            value ? TrueBrush : FalseBrush;

        protected override bool ConvertBack(Brush value) => throw new NotSupportedException();
    }
}
