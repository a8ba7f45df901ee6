/*
 * Shows the horizontal dotted line of a table cell, reading the same four-value layout as the
 * solid-line converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// 横点線。入力は TrRowAndCellVisibleConverter と同じ並び。
    /// セルの横点線表示が true なら Visible（フッター行は Collapsed）。
    /// </summary>
    public class TrRowAndCellDotVisibleConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only index 2 (footer) and index 3 (dotted line) are read, so a dotted line shows
            // even outside TR rows; the vertical dotted-line converter inherits this logic
            // unchanged.
            bool isFooterRow = values.Length > 2 && values[2] is true;
            bool isDotLineVisible = values.Length > 3 && values[3] is true;
            // Missing flags count as false, so an array shorter than four values yields Collapsed.
            return isDotLineVisible && !isFooterRow ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
