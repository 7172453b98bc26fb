/*
 * Turns a time offset in seconds into a left margin of one unit per frame at the project FPS,
 * truncated: 2.5 s at 25 FPS is 62.5, which gives 62.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LFSRecord2.Model;

namespace LFSRecord2.View.Converters
{
	public class TimeOffsetToLeftMarginConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			double timeOffset = (double)value;

			// Convert seconds to frame
			int offset = (int)(timeOffset * LfsRecordController.project.FPS);

			return new Thickness(offset, 0, 0, 0);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			// ConvertBack divides without truncation, so 62 at 25 FPS gives 2.48.
			int val = (int)value;
			return (double)val / LfsRecordController.project.FPS;
		}
	}
}
