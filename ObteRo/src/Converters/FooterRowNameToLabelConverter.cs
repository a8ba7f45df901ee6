/*
 * Maps each FooterRowName value to the fixed Japanese label shown for that footer row.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Converters
{
    /// <summary>
    /// フッター行名を表示ラベルにする。
    /// </summary>
    public class FooterRowNameToLabelConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The labels are fixed strings that do not depend on the culture. An unlisted enum
            // member, null or a value of another type gives an empty label rather than an
            // exception. The two voltage-drop rows carry their units in the label, percent and
            // metres.
            return value switch
            {
                FooterRowName.BusductSpec => "バスダクト仕様",
                FooterRowName.BusductSize => "バスダクトサイズ",
                FooterRowName.Material => "材料",
                FooterRowName.MaxVoltageDrop => "最大電圧降下率(%)",
                FooterRowName.MaxVoltageDropLength => "最大電圧降下長さ(m)",
                FooterRowName.SystemLoadCapacity => "システム使用負荷容量",
                FooterRowName.TrLoadCapacity => "TR使用負荷容量",
                _ => string.Empty
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
