/*
 * Shows the solid vertical line of a table cell, which also covers cells marked for a short line.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// 縦線（実線）。[セルの縦線表示, 短い縦線, フッター行, セルの縦点線表示] を受け取り、
    /// 縦線または短い縦線のセルを Visible にする。点線表示のセルとフッター行は Collapsed。
    /// </summary>
    public class VerticalOrShortLineVisibleConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            bool isLineVisible = values.Length > 0 && values[0] is true;
            // Unlike the horizontal converter there is no TR-row input here; index 1 is the
            // short-line flag.
            bool isShortLine = values.Length > 1 && values[1] is true;
            bool isFooterRow = values.Length > 2 && values[2] is true;
            bool isDotLineVisible = values.Length > 3 && values[3] is true;
            // Either line flag is enough, but the footer or dotted flag hides the line: [false,
            // true, false, false] is Visible, while [true, false, false, true] collapses and
            // leaves the line to the dotted converter.
            return (isLineVisible || isShortLine) && !isFooterRow && !isDotLineVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
