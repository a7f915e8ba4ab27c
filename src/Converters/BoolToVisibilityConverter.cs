/*
 * Maps a bool to Visible or Collapsed for WPF bindings and maps Visible back to true; any other
 * input gives Collapsed or false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PstSplit.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden also converts back to false, because only Visible yields true.
            if (value is Visibility v)
                return v == Visibility.Visible;

            return false;
        }
    }
}
