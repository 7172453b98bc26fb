using System.Runtime.InteropServices;

namespace LFSRecord2.Model.Sound
{
	/// <summary>
	/// The winmm WAVEFORMATEX structure for PCM audio
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class WaveFormatEx
	{
		public short wFormatTag;
		public short nChannels;
		public int nSamplesPerSec;
		public int nAvgBytesPerSec;
		public short nBlockAlign;
		public short wBitsPerSample;
		public short cbSize;

		/// <summary>
		/// A PCM format; each sample takes whole bytes
		/// </summary>
		public WaveFormatEx(int sampleRate, int bitsPerSample, int channels)
		{
			wFormatTag = 1;     // WAVE_FORMAT_PCM
			nChannels = (short)channels;
			nSamplesPerSec = sampleRate;
			wBitsPerSample = (short)bitsPerSample;
			// (bits + 7) / 8 rounds up to whole bytes; e.g. stereo 24 bit gives 2 * 3 = 6 bytes
			// per frame.
			nBlockAlign = (short)(channels * ((bitsPerSample + 7) / 8));
			// E.g. 44100 * 4 = 176400 bytes per second for stereo 16 bit.
			nAvgBytesPerSec = sampleRate * nBlockAlign;
			cbSize = 0;
		}
	}
}
