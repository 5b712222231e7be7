/*
 * Negates a bool in both directions, so a two-way binding round-trips. Null or any non-bool value
 * gives false either way.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace SwotLauncher
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool val)
            {
                return !val;
            }
            return false;
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool val)
            {
                return !val;
            }
            return false;
        }
    }
}
