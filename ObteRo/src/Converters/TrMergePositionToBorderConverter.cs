/*
 * Chooses a cell's border thickness so that the TR load capacity cells of one TR group look like a
 * single merged cell.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.View.VoltageDropCalculation;

namespace ObteRo.Converters
{
    /// <summary>
    /// [フッター行名] と ConverterParameter（TrMergePosition）から枠線の太さを返す。
    /// TR使用負荷容量の行では同一TRグループの先頭・中間の列に右線を引かず、結合した1セルに見せる。
    /// </summary>
    public class TrMergePositionToBorderConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            bool isTrLoadCapacityRow = values.Length > 0 && values[0] is FooterRowName.TrLoadCapacity;
            // Only First and Middle drop the right edge; any other parameter, including null,
            // keeps it.
            bool isMergedLeft = parameter is TrMergePosition.First or TrMergePosition.Middle;
            // Both results keep a bottom line of 1, and rows other than TrLoadCapacity always get
            // the full right line.
            return isTrLoadCapacityRow && isMergedLeft ? new Thickness(0, 0, 0, 1) : new Thickness(0, 0, 1, 1);
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
