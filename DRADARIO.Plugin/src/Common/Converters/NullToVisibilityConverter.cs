using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DRADARIO.Plugin.Common.Converters
{
    /// <summary>
    /// Maps a null/empty string binding to <see cref="Visibility.Visible"/>
    /// and a non-empty value to <see cref="Visibility.Collapsed"/> by
    /// default. Pass <c>ConverterParameter="Invert"</c> to flip the
    /// polarity.
    /// </summary>
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool invert = parameter is string s && string.Equals(s, "Invert", StringComparison.OrdinalIgnoreCase);
            // Whitespace-only strings count as empty. A non-string value counts as empty only when
            // it is null, so 0 or false show as non-empty.
            bool isEmpty = value == null || (value is string str && string.IsNullOrWhiteSpace(str));
            if (invert)
                return isEmpty ? Visibility.Collapsed : Visibility.Visible;
            return isEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One-way only. A TwoWay binding throws here when it writes back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
