/*
 * WPF multi-binding converter that shows an element only when every bound value is the boolean
 * true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// すべての値が true なら Visible、それ以外は Collapsed。
    /// </summary>
    public class AndAlsoVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// A null, false or non-bool value collapses the element, while an empty values array
        /// yields Visible because All holds on no elements.
        /// </summary>
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
            => values.All(v => v is true) ? Visibility.Visible : Visibility.Collapsed;

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
