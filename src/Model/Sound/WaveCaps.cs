using System;
using System.Runtime.InteropServices;

namespace LFSRecord2.Model.Sound
{
	/// <summary>
	/// The winmm WAVEOUTCAPS structure
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct WaveOutCaps
	{
		public short wMid;
		public short wPid;
		public int vDriverVersion;
		/// <summary>
		/// The fixed 32-character szPname buffer; with CharSet.Auto it is wide characters on
		/// Unicode Windows.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string szPname;
		public uint dwFormats;
		public short wChannels;
		public short wReserved1;
		public int dwSupport;
	}

	/// <summary>
	/// The winmm WAVEINCAPS structure
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct WaveInCaps
	{
		/// <summary>
		/// Unlike WaveOutCaps there is no dwSupport, so the size passed must come from this type.
		/// </summary>
		public short wMid;
		public short wPid;
		public int vDriverVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string szPname;
		public uint dwFormats;
		public short wChannels;
		public short wReserved1;
	}

	/// <summary>
	/// The standard formats of WaveOutCaps.dwFormats / WaveInCaps.dwFormats
	/// (rate in kHz: 1 = 11.025, 2 = 22.05, 4 = 44.1, 48, 96; M/S = mono/stereo; 08/16 = bits)
	/// </summary>
	[Flags]
	public enum WaveDeviceFormats : uint
	{
		/// <summary>
		/// One bit per format; the stereo 16 bit flags are bits 3, 7, 11, 15 and 19, the ones
		/// GetSampleRatesList reads.
		/// </summary>
		Format1M08 = 0x00000001,
		Format1S08 = 0x00000002,
		Format1M16 = 0x00000004,
		Format1S16 = 0x00000008,
		Format2M08 = 0x00000010,
		Format2S08 = 0x00000020,
		Format2M16 = 0x00000040,
		Format2S16 = 0x00000080,
		Format4M08 = 0x00000100,
		Format4S08 = 0x00000200,
		Format4M16 = 0x00000400,
		Format4S16 = 0x00000800,
		Format48M08 = 0x00001000,
		Format48S08 = 0x00002000,
		Format48M16 = 0x00004000,
		Format48S16 = 0x00008000,
		Format96M08 = 0x00010000,
		Format96S08 = 0x00020000,
		Format96M16 = 0x00040000,
		Format96S16 = 0x00080000
	}
}
