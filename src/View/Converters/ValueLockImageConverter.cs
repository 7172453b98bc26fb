using System;
using System.Globalization;
using System.Windows.Data;
using LFSRecord2.Structures;

namespace LFSRecord2.View.Converters
{
    /// <summary>
    /// Convert a property's ValueLock to the lock image
    /// </summary>
    public class ValueLockImageConverter : IValueConverter
    {
        /// <summary>
        /// value must be a boxed bool: true gives ValueLockOn, false gives ValueLockOff, and null
        /// or any other type throws on the cast.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? BitmapCache.ValueLockOn : BitmapCache.ValueLockOff;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The image never changes the lock itself
            return Binding.DoNothing;
        }
    }
}
