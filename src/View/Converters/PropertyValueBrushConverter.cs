/*
 * Two converters turn a selection flag into brushes. One swaps dark and light gray between a
 * border and a fill, depending on the parameter. The other gives selected labels a light
 * background.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace LFSRecord2.View.Converters
{
	public class PropertyValueBrushConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool isSelected = (bool)value;
			// With the parameter "Border", a selected item gets the dark gray border. Any other
			// parameter inverts this, so a selected item gets the light gray and an unselected one
			// the dark gray.
			if ((string)parameter == "Border")
			{
				if (isSelected)
				{
					return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 64, 64, 64));
				}

				return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 169, 169, 169));
			}

			if (isSelected)
			{
				return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 169, 169, 169));
			}

			return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 64, 64, 64));
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	public class PropertyLabelSelectionBackgroundBrushConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool isSelected = (bool)value;
			if (isSelected)
			{
				return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 200));
			}

			// An unselected label gets a transparent brush, so whatever is behind it shows
			// through.
			return new SolidColorBrush(System.Windows.Media.Colors.Transparent);
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
