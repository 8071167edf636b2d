using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DRADARIO.Plugin.V1.Common.Converters
{
    public class ClutchOpacityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Expects values in the order normalized value, min, max, threshold. A missing or
            // unparseable entry gives opacity 0.
            if (values.Length < 4)
                return 0.0;
            
            // Parse input values
            if (!double.TryParse(values[0]?.ToString(), out double normalizedValue))
                return 0.0;
                
            if (!double.TryParse(values[1]?.ToString(), out double minValue))
                return 0.0;
                
            if (!double.TryParse(values[2]?.ToString(), out double maxValue))
                return 0.0;
            
            // Parsing uses the current thread culture, not the culture argument. The threshold is
            // in the same units as the value: with threshold 200, a value of 150 is hidden.
            if (!double.TryParse(values[3]?.ToString(), out double threshold))
                return 0.0;
            
            // Handle edge cases
            if (maxValue <= minValue)
                return 0.0;
            
            // Check activation threshold - hide if below minimum percentage
            if (normalizedValue < threshold)
                return 0.0;
                
            // Calculate opacity: linear interpolation from Min to Max
            // When normalizedValue = minValue, opacity = 0
            // When normalizedValue = maxValue, opacity = 1
            double opacity = (normalizedValue - minValue) / (maxValue - minValue);
            
            // Clamp to valid range
            opacity = Math.Max(0.0, Math.Min(1.0, opacity));
            
            // Example: with min 100 and max 900, a value of 500 gives (500 - 100) / 800 = 0.5.
            // Values outside the range clamp to 0 or 1.
            return opacity;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
