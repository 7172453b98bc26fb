/*
 * Picks a brush colour from a layer type. Null, ReplayControl and ReplayData layers each get their
 * own colour, and every other type gets grey. The conversion runs one way only, because
 * ConvertBack returns null.
 */
using LFSRecord2.Model;
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace LFSRecord2.View.Converters
{
	public class LayerTypeColorConverter : IValueConverter
	{
		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			CompLayerTypes layerType = (CompLayerTypes)value;

			switch (layerType)
			{
				case CompLayerTypes.Null:
					return new SolidColorBrush(Color.FromRgb(242, 125, 125));
				case CompLayerTypes.ReplayControl:
					return new SolidColorBrush(Color.FromRgb(178, 238, 144));
				case CompLayerTypes.ReplayData:
					return new SolidColorBrush(Color.FromRgb(176, 168, 243));
				default:
					return new SolidColorBrush(Color.FromRgb(184, 184, 184));
			}
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
