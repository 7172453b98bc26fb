using System;
using System.Globalization;

namespace LFSRecord2.Misc
{
    /// <summary>
    /// Conversions between seconds, frame numbers and the time texts shown to the user
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// Time stamp of a number of seconds, like 1:15.500 (minutes:seconds.milliseconds)
        /// </summary>
        /// <param name="seconds">Time in seconds, may be negative</param>
        /// <returns></returns>
        public static string Seconds2TimeStamp(double seconds)
        {
            long ms = (long)Math.Round(Math.Abs(seconds) * 1000);
            string sign = (seconds < 0 && ms > 0) ? "-" : "";

            return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}.{3:000}",
                sign, ms / 60000, (ms / 1000) % 60, ms % 1000);
        }

        /// <summary>
        /// Play head text of a frame number, like 1:01:12 (minutes:seconds:frames)
        /// </summary>
        /// <param name="frame">Frame number (0 or more)</param>
        /// <param name="fps">Frames per second of the project</param>
        /// <returns></returns>
        public static string FrameNumToPlayHeadText(int frame, byte fps)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}",
                frame / (fps * 60), (frame / fps) % 60, frame % fps);
        }

        /// <summary>
        /// Reads a play head text (minutes:seconds:frames) back into a frame number.
        /// Parts are counted from the right, so "12" is 12 frames and "1:" is one second; an empty part counts 0.
        /// </summary>
        /// <param name="text">The play head text</param>
        /// <param name="fps">Frames per second of the project</param>
        /// <param name="frameNum">Receives the frame number (it may have a fraction) when the text is valid</param>
        /// <returns>false if the text is no play head text</returns>
        public static bool PlayHeadTextToFrameNum(string text, byte fps, ref double frameNum)
        {
            string[] parts = text.Split(':');
            if (parts.Length > 3)
                return false;

            double[] partFrames = { 1, fps, fps * 60 };
            double result = 0;
            bool hasValue = false;

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[parts.Length - 1 - i];
                if (part.Length == 0)
                    continue;

                double value;
                if (!double.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
                    return false;

                result += value * partFrames[i];
                hasValue = true;
            }

            if (!hasValue)
                return false;

            frameNum = result;
            return true;
        }
    }
}
