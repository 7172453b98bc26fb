/*
 * WPF value converter that negates a bool in both directions, so ConvertBack reverses Convert. A
 * null or non-bool value makes the unboxing cast throw.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LFSRecord2.View.Converters
{
    /// <summary>
    /// Convert a bool to its opposite
    /// </summary>
    public class BoolInvertConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
