/*
 * Negates a bool in both directions for WPF bindings; the value must be a non-null bool, since the
 * direct casts have no fallback.
 */
using System;
using System.Windows.Data;

namespace PstSplit.converter
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool input = (bool)value;
            return !input;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
