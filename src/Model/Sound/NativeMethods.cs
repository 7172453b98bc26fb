using System;
using System.Runtime.InteropServices;

namespace LFSRecord2.Model.Sound
{
	/// <summary>
	/// The winmm wave functions. Each returns an MMRESULT (0 = no error) unless said otherwise.
	/// </summary>
	internal static class NativeMethods
	{
		const string WinMM = "winmm.dll";

		/// <summary>
		/// waveOutOpen: the callback is an event handle
		/// </summary>
		public const int CallbackEvent = 0x00050000;

		/// <summary>
		/// WAVEHDR.dwFlags: the device has finished with the buffer
		/// </summary>
		public const int WaveHdrDone = 0x00000001;

		/// <summary>
		/// Returns the number of wave-out devices
		/// </summary>
		[DllImport(WinMM)]
		public static extern int waveOutGetNumDevs();

		/// <summary>
		/// Returns the number of wave-in devices
		/// </summary>
		[DllImport(WinMM)]
		public static extern int waveInGetNumDevs();

		/// <summary>
		/// CharSet.Auto here must match the structures' CharSet, so szPname and the size passed
		/// agree with the function that is called.
		/// </summary>
		[DllImport(WinMM, EntryPoint = "waveOutGetDevCaps", CharSet = CharSet.Auto)]
		static extern int waveOutGetDevCapsNative(UIntPtr uDeviceID, ref WaveOutCaps pwoc, int cbwoc);

		[DllImport(WinMM, EntryPoint = "waveInGetDevCaps", CharSet = CharSet.Auto)]
		static extern int waveInGetDevCapsNative(UIntPtr uDeviceID, ref WaveInCaps pwic, int cbwic);

		/// <summary>
		/// Gets a wave-out device's capabilities (device -1 is the wave mapper)
		/// </summary>
		public static int waveOutGetDevCaps(int device, ref WaveOutCaps caps, int size)
		{
			// The unchecked cast passes -1 as 0xFFFFFFFF, the wave mapper ID; UIntPtr matches the
			// native UINT_PTR parameter.
			return waveOutGetDevCapsNative(new UIntPtr(unchecked((uint)device)), ref caps, size);
		}

		/// <summary>
		/// Gets a wave-in device's capabilities (device -1 is the wave mapper)
		/// </summary>
		public static int waveInGetDevCaps(int device, ref WaveInCaps caps, int size)
		{
			return waveInGetDevCapsNative(new UIntPtr(unchecked((uint)device)), ref caps, size);
		}

		/// <summary>
		/// WaveFormatEx is a class, so it is passed as a pointer to WAVEFORMATEX.
		/// </summary>
		[DllImport(WinMM)]
		public static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, WaveFormatEx lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);

		/// <summary>
		/// The header must keep the same address from prepare until unprepare, which is why headers
		/// live in unmanaged memory.
		/// </summary>
		[DllImport(WinMM)]
		public static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

		[DllImport(WinMM)]
		public static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

		[DllImport(WinMM)]
		public static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

		/// <summary>
		/// Returns every queued buffer to the application; headers are unprepared only after this.
		/// </summary>
		[DllImport(WinMM)]
		public static extern int waveOutReset(IntPtr hWaveOut);

		[DllImport(WinMM)]
		public static extern int waveOutClose(IntPtr hWaveOut);
	}

	/// <summary>
	/// The winmm WAVEHDR structure
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct WaveHdr
	{
		/// <summary>
		/// Field order and sizes must match WAVEHDR: WaveOutDevice reads lpData at offset 0 and
		/// dwFlags by its offset.
		/// </summary>
		public IntPtr lpData;
		public int dwBufferLength;
		public int dwBytesRecorded;
		public IntPtr dwUser;
		public int dwFlags;
		public int dwLoops;
		public IntPtr lpNext;
		public IntPtr reserved;
	}
}
