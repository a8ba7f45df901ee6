/*
 * Turns an installation location enum value into its Japanese display name.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ObteRo.Domain.Seismic;

namespace ObteRo.Converters
{
    /// <summary>
    /// 設置位置を表示名（上層階／中間階／地階・1階）にする。
    /// </summary>
    public class InstallationLocationDisplayConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Each of the three enum members has its own name. Null, any other member and any
            // other type show as an empty string, so the raw enum name never reaches the screen.
            return value switch
            {
                InstallationLocationEnum.UpperFloor => "上層階",
                InstallationLocationEnum.MiddleFloor => "中間階",
                InstallationLocationEnum.BasementOrFirstFloor => "地階・1階",
                _ => string.Empty
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
