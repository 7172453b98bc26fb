/*
 * Converts between strings, chars and bytes one code unit per byte, stopping at a zero terminator.
 * It also declares a DisplayDevice struct whose fixed-size string fields and byte count are set up
 * for native marshalling.
 */
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;

namespace LFSRecord2.Misc
{
    public static class FileHelper
    {
        /// <summary>
        /// Converts string to byte array.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string str)
        {
            // Each char is narrowed to one byte, keeping only its low 8 bits, so the array always
            // has exactly str.Length bytes.
            byte[] bytes = new byte[str.Length];
            for (int i = 0; i < str.Length; i++)
                bytes[i] = (byte)str[i];

            return bytes;
        }
        
        /// <summary>
        /// Converts character array to a string.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string CharArrayToString(char[] input, bool filterAllBinary)
        {
            for (int i = 0; i < input.Length; i++)
            {
                // With filterAllBinary set, any control character below space ends the string, not
                // just NUL; e.g. a b newline c gives "ab" with the filter and all four characters
                // without it.
                if ((filterAllBinary && input[i] < ' ') || input[i] == '\0')
                {
                    return new string(input, 0, i);
                }
            }

            return new string(input);
        }

        public static string ByteArrayToString(byte[] input, bool filterAllBinary)
        {
            // Each byte becomes the char with the same code (0 to 255). When a terminator is hit,
            // only the first i slots of the buffer are used.
            char[] output = new char[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                if ((filterAllBinary && input[i] < ' ') || input[i] == '\0')
                {
                    return new string(output, 0, i);
                }

                output[i] = (char)input[i];
            }

            return new string(output);
        }

        public static string CharArrayToString(char[] input)
        {
            return CharArrayToString(input, false);
        }

        public static string ByteArrayToString(byte[] input)
        {
            return ByteArrayToString(input, false);
        }

        public static string ByteArrayToUtf8(byte[] input)
        {
            // Counts bytes up to the first zero so that padding after a NUL terminator is not
            // decoded; with no zero the whole array is decoded as UTF-8.
            int length = 0;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == 0)
                {
                    break;
                }
                length++;
            }

            return new System.Text.UTF8Encoding().GetString(input, 0, length);
        }
    }
    
    public struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public DevicesInfo.DisplayDeviceStateFlags StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
        public DisplayDevice(int stateFlags)
        {
            // A struct constructor must assign every field before this can be used, so cb gets a
            // placeholder before Marshal.SizeOf(this) computes the real marshalled size.
            cb = 0;
            StateFlags = (DevicesInfo.DisplayDeviceStateFlags)stateFlags;
            // The strings are filled with spaces to the same lengths as their SizeConst values.
            DeviceName = new string(' ', 32);
            DeviceString = new string(' ', 128);
            DeviceID = new string(' ', 128);
            DeviceKey = new string(' ', 128);
            cb = Marshal.SizeOf(this);
        }
    }
}
