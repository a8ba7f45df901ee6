/*
 * Formats a load capacity and its power unit as one display string, rounding it when a digit count
 * is given.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Converters
{
    /// <summary>
    /// [負荷容量, 容量単位] を「12.5kVA」のような表示にする。ConverterParameter は丸め桁数。
    /// 容量が未設定（null）・不正値（NaN）なら空文字。
    /// </summary>
    public class LoadCapacityDisplayConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Fewer than two values, a capacity that is not a double, or a NaN capacity all give
            // an empty string.
            if (values.Length < 2 || values[0] is not double capacity || double.IsNaN(capacity)) return string.Empty;
            // A parameter that does not parse as an int leaves the capacity unrounded.
            if (int.TryParse(parameter?.ToString(), out int digits))
                capacity = Math.Round(capacity, digits, MidpointRounding.AwayFromZero);

            // Watt maps to kW and VoltAmpare to kVA; any other unit gives no suffix, so only the
            // number shows.
            string unit = values[1] switch
            {
                LoadModel.PowerCapacityType.Watt => "kW",
                LoadModel.PowerCapacityType.VoltAmpare => "kVA",
                _ => string.Empty
            };
            // 12.46 with parameter 1 and VoltAmpare gives 12.5kVA under a culture that uses a
            // decimal point.
            return capacity.ToString(culture) + unit;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
