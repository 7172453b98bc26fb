using System;
using System.Globalization;
using System.Windows.Data;
using LFSRecord2.Model.Media;
using LFSRecord2.Structures;

namespace LFSRecord2.View.Converters
{
	/// <summary>
	/// The Media Icon Converter class
	/// </summary>
	public class MediaIconConverter : IValueConverter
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
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value must be a MediaIconTypes. Members other than ReplayData and Audio fall
			// through to null, so no icon is shown.
			switch ((MediaIconTypes) value)
			{
				case MediaIconTypes.ReplayData:
					return BitmapCache.Mpr;
				case MediaIconTypes.Audio:
					return BitmapCache.Audio;
			}

			return null;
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
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return !((bool) value);
		}
	}
}
