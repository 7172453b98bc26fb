using System;
using System.Windows.Data;
using System.Windows.Media;

namespace LFSRecord2.View.Converters
{
	/// <summary>
	/// The Audio Region Selected Foreground Brush Converter class
	/// </summary>
	public class AudioRegionSelectedForegroundBrushConverter : IValueConverter
	{
		/// <summary>
		/// Converts a value.
		/// </summary>
		/// <param name="value">The value produced by the binding source.</param>
		/// <param name="targetType">The type of the binding target property.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		/// <returns>
		/// A converted value. If the method returns null, the valid null value is used.
		/// </returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The value must be a bool; a null or non-bool value makes the cast throw. Selected
			// gives black and unselected gives dark gray (0x1E per channel). A new brush is
			// created on every call.
			if ((bool) value)
				return new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
			else
				return new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
		}

		/// <summary>
		/// Converts a value.
		/// </summary>
		/// <param name="value">The value that is produced by the binding target.</param>
		/// <param name="targetType">The type to convert to.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		/// <returns>
		/// A converted value. If the method returns null, the valid null value is used.
		/// </returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// One-way only; back conversion always yields null.
			return null;
		}
	}
}
