/*
 * Maps a bool to Visibility for bindings: only true shows the element, while false, null or a
 * non-bool value collapses it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SwotLauncher
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b && b)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both convert back to false.
            return value is Visibility v && v == Visibility.Visible;
        }
    }
}
