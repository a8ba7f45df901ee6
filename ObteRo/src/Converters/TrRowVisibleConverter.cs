/*
 * Shows a cell's TR label only in TR rows that are not footer rows.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// [セルのTRラベル表示, TR行, フッター行] を受け取り、TR行のラベル表示セルだけ Visible にする（フッター行は Collapsed）。
    /// </summary>
    public class TrRowVisibleConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Inputs are positional: label flag, TR-row flag, footer flag. Only a boxed true
            // counts, so null or a missing index reads as false.
            bool isTrLabelVisible = values.Length > 0 && values[0] is true;
            bool isTrRow = values.Length > 1 && values[1] is true;
            bool isFooterRow = values.Length > 2 && values[2] is true;
            // All three conditions must hold: [true, true, false] is Visible, while [true, true,
            // true] collapses because footer rows never show the label.
            return isTrLabelVisible && isTrRow && !isFooterRow ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
