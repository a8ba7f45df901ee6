/*
 * Displays a bound number as text, blanking NaN and optionally rounding the value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// NaN（および null）を空文字にする。ConverterParameter に桁数があればその桁で丸める。
    /// </summary>
    public class NaNToEmptyConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Non-double values pass through as their ToString and are never rounded, and null
            // becomes an empty string.
            if (value is not double d) return value?.ToString() ?? string.Empty;
            if (double.IsNaN(d)) return string.Empty;
            // The parameter is the number of decimal places: with 2, 0.125 becomes 0.13 because
            // midpoints round away from zero.
            if (int.TryParse(parameter?.ToString(), out int digits))
                d = Math.Round(d, digits, MidpointRounding.AwayFromZero);
            return d.ToString(culture);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
