/*
 * Decides whether a footer cell is shown, hiding the TR load capacity cells in columns that do not
 * carry the group's value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Converters
{
    /// <summary>
    /// TR使用負荷容量の行では ConverterParameter（同一TRグループで値を表示する列か）に従い、
    /// それ以外の行は常に Visible。
    /// </summary>
    public class FooterRowNameVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Every row other than TrLoadCapacity, including a null value, is Visible; on that row
        /// only a boxed true parameter shows the cell, so a string "True" collapses it.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is not FooterRowName.TrLoadCapacity || parameter is true
                ? Visibility.Visible
                : Visibility.Collapsed;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
