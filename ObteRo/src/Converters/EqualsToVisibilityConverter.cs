/*
 * One-way WPF converter that shows an element when the bound value's text equals the converter
 * parameter's text.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// 値の文字列表現が ConverterParameter と一致すれば Visible、それ以外（null を含む）は Collapsed。
    /// </summary>
    public class EqualsToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The ToString results are compared ordinally and case-sensitively, so an enum member Foo
        /// matches the parameter "Foo" but not "foo", and a null value always collapses.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value != null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.Ordinal)
                ? Visibility.Visible
                : Visibility.Collapsed;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
