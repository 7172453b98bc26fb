/*
 * Binding converter that picks a cached bitmap for a component named by the converter parameter.
 * It chooses the on or off image from the bound boolean.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Globalization;
using LFSRecord2.Structures;

namespace LFSRecord2.View.Converters
{
    public class KWActiveImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // The parameter is expected to be LeftArrow, CenterDot or RightArrow; a non-string
            // parameter throws at this cast.
            string component = (string)parameter;

            if ((bool)value)
            {
                if (component == "LeftArrow") return BitmapCache.KWLeftArrowOn;
                if (component == "CenterDot") return BitmapCache.KWCenterDotOn;
                if (component == "RightArrow") return BitmapCache.KWRightArrowOn;
            }
            else
            {
                if (component == "LeftArrow") return BitmapCache.KWLeftArrowOff;
                if (component == "CenterDot") return BitmapCache.KWCenterDotOff;
                if (component == "RightArrow") return BitmapCache.KWRightArrowOff;
            }
            
            // Unrecognised component names fall through to an empty BitmapImage instead of null.
            return new BitmapImage();
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            // Conversion is one-way; converting back always yields null.
            return null;
        }
    }
}
