/*
 * Computes the left margin that lets one TR load capacity cell stretch across its whole TR group
 * of columns.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Converters
{
    /// <summary>
    /// [フッター行名, 列幅] と ConverterParameter（グループの列数）から左マージンを返す。
    /// TR使用負荷容量の行では、値を表示する列のセルを (列数 - 1) × 列幅 だけ左へ広げ、グループ全体に重ねる。
    /// それ以外は 0。
    /// </summary>
    public class GroupSizeToNegativeMarginConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            bool isTrLoadCapacityRow = values.Length > 0 && values[0] is FooterRowName.TrLoadCapacity;
            // Any missing or mistyped input, or a group of only one column, leaves the cell in
            // place; the width must be a boxed double and the group size a boxed int.
            if (!isTrLoadCapacityRow || values.Length < 2 || values[1] is not double width || parameter is not int groupSize || groupSize <= 1)
            {
                return new Thickness(0);
            }
            // Three columns 80 wide give a left margin of -160, which pulls the cell two columns
            // to the left.
            return new Thickness(-(groupSize - 1) * width, 0, 0, 0);
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
