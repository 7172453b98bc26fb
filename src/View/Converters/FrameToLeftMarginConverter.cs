/*
 * Maps a frame index to a Thickness whose Left is five less than the index, and back again.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace LFSRecord2.View.Converters
{
	public class FrameToLeftMarginConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			int indexFrame = (int)value;

			// Frame 20 gives Thickness(15, 2, 0, 0), and ConvertBack turns a Left of 15 back into
			// 20.
			return new Thickness(indexFrame - 5, 2, 0, 0);
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return (int)((Thickness)value).Left + 5;
		}
	}
}
