using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObteRo.Converters
{
    /// <summary>
    /// 縦点線。入力は VerticalOrShortLineVisibleConverter と同じ並び。
    /// セルの縦点線表示が true なら Visible（フッター行は Collapsed）。
    /// </summary>
    public class VerticalOrShortDotLineVisibleConverter : IMultiValueConverter
    {
        public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            bool isFooterRow = values.Length > 2 && values[2] is true;
            bool isDotLineVisible = values.Length > 3 && values[3] is true;
            return isDotLineVisible && !isFooterRow ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
