/*
 * Maps a bool to Visibility for bindings: true gives Collapsed and false gives Visible, while
 * ConvertBack returns true only for Collapsed, so Hidden and Visible both give false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace LFSRecord2.View.Converters
{
    public class IsCollapsedVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
            bool isCollapsed = (bool)value;
            return isCollapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
            Visibility visibility = (Visibility)value;
            return visibility == Visibility.Collapsed ? true : false;
        }
    }
}
