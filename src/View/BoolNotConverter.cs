/*
 * Binding converter that negates a boolean in both directions, letting one bool drive an
 * opposite-sense property. The cast throws on null or non-bool values.
 */
using System;
using System.Windows.Data;

namespace PortableLumberGrader.View
{
    public class BoolNotConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
