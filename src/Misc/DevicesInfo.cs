/*
 * Wraps the user32 calls EnumDisplayDevices and EnumDisplaySettings to list the display devices
 * and the display modes of one device. Both enumerations ask Windows for index 0, 1, 2 and so on
 * until the call returns false, collecting each result. The constructor keeps all the devices.
 * EnumModes first resolves a device index to its device name, then lists that device's modes into
 * DeviceMode values, the ANSI DEVMODE layout.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace LFSRecord2.Misc
{
    /// <summary>
    /// The display devices of this computer and their display modes (user32 EnumDisplayDevices / EnumDisplaySettings)
    /// </summary>
    public class DevicesInfo
    {
        [Flags]
        public enum DisplayDeviceStateFlags
        {
            /// <summary>
            /// Same bit as the Windows DISPLAY_DEVICE_PRIMARY_DEVICE state flag.
            /// </summary>
            PrimaryDevice = 0x4
        }

        public Collection<DisplayDevice> Devices { get; private set; }

        public DevicesInfo()
        {
            Devices = new Collection<DisplayDevice>();
            DisplayDevice device = new DisplayDevice(0);
            // Stops at the first index the call rejects, so Devices holds indices 0 to n-1 in
            // order.
            for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
            {
                Devices.Add(device);
                device = new DisplayDevice(0);
            }
        }

        /// <summary>
        /// The display modes of the display device with this index
        /// </summary>
        public static Collection<DeviceMode> EnumModes(int deviceIndex)
        {
            Collection<DeviceMode> modes = new Collection<DeviceMode>();
            DisplayDevice device = new DisplayDevice(0);
            // An index with no device yields an empty collection, not an error.
            if (!EnumDisplayDevices(null, (uint)deviceIndex, ref device, 0))
            {
                return modes;
            }

            DeviceMode mode = new DeviceMode();
            // DEVMODE requires its size in this field before the call. It is set once because the
            // same struct is reused for every mode.
            mode.DMSize = (short)Marshal.SizeOf(typeof(DeviceMode));
            for (int i = 0; EnumDisplaySettings(device.DeviceName, i, ref mode); i++)
            {
                // DeviceMode is a struct, so Add stores a copy and later calls do not overwrite
                // earlier entries.
                modes.Add(mode);
            }
            return modes;
        }

        /// <summary>
        /// Ansi marshalling keeps the strings single-byte, matching the ANSI DEVMODE layout of the
        /// struct below.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DisplayDevice lpDisplayDevice, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DeviceMode lpDevMode);
    }

    /// <summary>
    /// A display mode (the Windows DEVMODE structure, ANSI form)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DeviceMode
    {
        /// <summary>
        /// A fixed 32-character inline buffer, as in the Windows device and form name fields. The
        /// layout depends on these sizes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DMDeviceName;
        public short DMSpecVersion;
        public short DMDriverVersion;
        public short DMSize;
        public short DMDriverExtra;
        public int DMFields;
        /// <summary>
        /// In DEVMODE these four fields share a union with printer settings; the display variant is
        /// used here.
        /// </summary>
        public int DMPositionX;
        public int DMPositionY;
        public int DMDisplayOrientation;
        public int DMDisplayFixedOutput;
        public short DMColor;
        public short DMDuplex;
        public short DMYResolution;
        public short DMTTOption;
        public short DMCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DMFormName;
        public short DMLogPixels;
        public int DMBitsPerPel;
        public int DMScreenWidth;
        public int DMScreenHeight;
        public int DMDisplayFlags;
        public int DMDisplayFrequency;
        public int DMICMMethod;
        public int DMICMIntent;
        public int DMMediaType;
        public int DMDitherType;
        public int DMReserved1;
        public int DMReserved2;
        public int DMPanningWidth;
        public int DMPanningHeight;
    }
}
