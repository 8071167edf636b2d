/*
 * Shows an element only when the text of the bound value matches the text of the
 * ConverterParameter, ignoring case. The binding is one-way only, because ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DRADARIO.Plugin.V1.Common.Converters
{
    public class EqualStringVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Two nulls count as a match, and a single null counts as a mismatch.
            if (value == null && parameter == null)
                return Visibility.Visible;
            
            if (value == null || parameter == null)
                return Visibility.Collapsed;
            
            // Both sides go through ToString, so an enum value Dark matches the parameter "dark"
            // and the number 3 matches "3".
            var valueString = value.ToString();
            var parameterString = parameter.ToString();
            
            return string.Equals(valueString, parameterString, StringComparison.OrdinalIgnoreCase) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
