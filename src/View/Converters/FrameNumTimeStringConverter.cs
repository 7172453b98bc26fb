/*
 * Shows an int frame number as play-head text through TimeHelper, using the project's FPS at
 * conversion time. ConvertBack returns null, so edits to the text never change the frame number.
 */
using System;
using System.Windows.Data;
using LFSRecord2.Misc;
using LFSRecord2.Model;

namespace LFSRecord2.View.Converters
{
    /// <summary>
    /// Convert the int32 frame number to a play head time string
    /// </summary>
    public class FrameNumTimeStringConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            int frameNum = (int)value;

            return TimeHelper.FrameNumToPlayHeadText( frameNum, LfsRecordController.project.FPS );
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            return null;
        }
    }
}
