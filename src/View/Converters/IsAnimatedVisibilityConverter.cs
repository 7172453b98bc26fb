/*
 * WPF binding converter that maps a boolean to a Visibility and back.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace LFSRecord2.View.Converters
{
    public class IsAnimatedVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            bool isAnimated = (bool)value;
            // False maps to Hidden rather than Collapsed, so the element keeps its layout space.
            return isAnimated ? Visibility.Visible : Visibility.Hidden; 
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            Visibility visibility = (Visibility)value;
            // Any Visibility other than Hidden, Collapsed included, converts back to true.
            return visibility == Visibility.Hidden ? false : true; 
        }
    }
}
