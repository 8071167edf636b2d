/*
 * Negates a bool in both directions for two-way bindings. Input that is not a bool gives false
 * when converting and true when converting back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DRADARIO.Plugin.V1.Common.Converters
{
    public class InvertBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return true;
        }
    }
}
