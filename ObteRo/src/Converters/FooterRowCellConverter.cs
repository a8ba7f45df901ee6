/*
 * Formats one footer cell of the voltage-drop table as text, choosing how far to round from the
 * footer row the cell belongs to.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Converters
{
    /// <summary>
    /// [フッターセル, フッター行名] をセルの表示文字列にする。
    /// 数値は最大電圧降下率が小数第2位、それ以外は小数第1位で丸める。値が無ければ空文字。
    /// </summary>
    public class FooterRowCellConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // A missing first value, or one that is not a FooterCellModel, leaves rawValue null,
            // which renders as an empty string.
            object? rawValue = values.Length > 0 ? (values[0] as FooterCellModel)?.RawValue : null;
            // Only the MaxVoltageDrop row gets two decimals: 3.456 shows as 3.46 there and as 3.5
            // in every other row.
            bool isRate = values.Length > 1 && values[1] is FooterRowName.MaxVoltageDrop;

            // A BusductSizeInfo prints its Size, prefixed with its Phase and φ when a phase is
            // set, so Phase "3" and Size 400 give 3φ400; any other type falls back to ToString.
            return rawValue switch
            {
                null => string.Empty,
                double d when double.IsNaN(d) => string.Empty,
                double d => Math.Round(d, isRate ? 2 : 1, MidpointRounding.AwayFromZero).ToString(culture),
                BusductSizeInfo size => string.IsNullOrEmpty(size.Phase)
                    ? size.Size.ToString(culture)
                    : $"{size.Phase}φ{size.Size.ToString(culture)}",
                _ => rawValue.ToString() ?? string.Empty
            };
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
