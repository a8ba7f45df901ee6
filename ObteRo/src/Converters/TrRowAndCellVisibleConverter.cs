/*
 * Shows the solid horizontal line of a table cell, but only in TR rows, leaving dotted cells to
 * the dotted converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// 横線（実線）。[セルの横線表示, TR行, フッター行, セルの横点線表示] を受け取り、
    /// TR行で横線表示のセルを Visible にする。点線表示のセルとフッター行は Collapsed。
    /// </summary>
    public class TrRowAndCellVisibleConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Each flag counts only as a boxed true, and a missing index reads as false, so an
            // array shorter than two values always collapses.
            bool isLineVisible = values.Length > 0 && values[0] is true;
            bool isTrRow = values.Length > 1 && values[1] is true;
            bool isFooterRow = values.Length > 2 && values[2] is true;
            // When the dotted flag is set, this converter hides the solid line and the dotted
            // converter, reading the same inputs, shows its line instead.
            bool isDotLineVisible = values.Length > 3 && values[3] is true;
            // [true, true, false, false] is Visible, and changing any single one of the four flags
            // collapses the line.
            return isTrRow && isLineVisible && !isFooterRow && !isDotLineVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
