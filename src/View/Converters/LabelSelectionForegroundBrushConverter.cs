using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;


namespace LFSRecord2.View.Converters
{
	public class LabelSelectionForegroundBrushConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			// If selected (true) then return Black Brush otherwise White Brush
			bool isSelected = (bool)value;
			// Value must be a bool or the cast throws. A new brush is created on every call.
			if (isSelected)
				return new SolidColorBrush(Colors.Black);
			else
				return new SolidColorBrush(Colors.White);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			// We don't need this
			return null;
		}
	}
}
