/*
 * Converts a binding's bool to Visible or Collapsed and back. A ConverterParameter of "Inverse"
 * flips the result in both directions, and anything that is not a true bool, including null,
 * counts as false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DRADARIO.Plugin.V1.Common.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visible = value is bool b && b;
            
            // Support invert via ConverterParameter="Inverse"
            if (parameter?.ToString() == "Inverse")
                visible = !visible;
                
            // Collapsed takes the element out of layout, where Hidden would keep its space.
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any Visibility other than Visible, Hidden included, reads back as false before the
            // inversion.
            var v = (Visibility)value == Visibility.Visible;
            
            // Support invert via ConverterParameter="Inverse"
            if (parameter?.ToString() == "Inverse")
                v = !v;
                
            return v;
        }
    }
}
