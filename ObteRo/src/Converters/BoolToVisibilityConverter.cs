/*
 * One-way WPF converter from a single bound value to Visibility.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// true なら Visible、それ以外は Collapsed。
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true shows the element; null, false, a nullable bool without a value and
        /// any non-bool collapse it.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
