using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LFSRecord2.Model.Sound
{
	/// <summary>
	/// Plays the project's audio layers on a wave-out device while playback runs
	/// </summary>
	public class AudioMixer
	{
		// Sample frames per wave-out buffer
		const Int32 BufferSamples = 4096;

		WaveIO _waveIO;
		WaveFormatEx _format;
		Single[][] _mix;
		Byte[] _mixBytes;

		public UInt32 SampleRate { get; private set; }
		public Byte NumChannels { get; private set; }
		public Byte WordLength { get; private set; }
		public Int32 CurrentWaveOutDevice { get; private set; }
		public Int32 CurrentWaveInDevice { get; private set; }

		/// <summary>
		/// Stereo, 16 bit, 44.1 kHz on the wave mapper; opens no device yet
		/// </summary>
		public AudioMixer()
		{
			CurrentWaveInDevice = -1;
			ResetIO(-1, 2, 16, 44100);
		}

		/// <summary>
		/// Sets the output device (-1 = wave mapper) and format; a value no device takes falls back to stereo, 16 bit or 44.1 kHz
		/// </summary>
		public void ResetIO(Int32 waveOutDevice, Byte numChannels, Byte wordLength, UInt32 sampleRate)
		{
			// Disposing stops any playback that still uses the old buffers before they are
			// replaced.
			if (_waveIO != null)
			{
				_waveIO.Dispose();
			}

			CurrentWaveOutDevice = waveOutDevice;
			NumChannels = (numChannels == 1) ? (Byte)1 : (Byte)2;
			WordLength = (wordLength == 8 || wordLength == 24 || wordLength == 32) ? wordLength : (Byte)16;
			SampleRate = (sampleRate > 0) ? sampleRate : 44100;

			_format = new WaveFormatEx((Int32)SampleRate, WordLength, NumChannels);
			_mix = new Single[NumChannels][];
			for (Int32 ch = 0; ch < NumChannels; ch++)
			{
				_mix[ch] = new Single[BufferSamples];
			}
			// One mixed buffer in device format; e.g. stereo 16 bit has nBlockAlign 4, so 4096 * 4
			// = 16384 bytes.
			_mixBytes = new Byte[BufferSamples * _format.nBlockAlign];

			// The device buffer size is the mix size, so each Fill copies exactly one mixed
			// buffer.
			_waveIO = new WaveIO(Populate, Fill, _mixBytes.Length);
			_waveIO.CurrentWaveOutDevice = waveOutDevice;
			_waveIO.WaveFormat = _format;
		}

		/// <summary>
		/// Starts playing the audio layers from the playhead; without a usable sound device it plays nothing
		/// </summary>
		public void StartPlayback()
		{
			_waveIO.StopPlayback();

			// Playhead time in seconds; e.g. frame 50 at 25 fps puts every layer at 2.0 s.
			Double position = (Double)LfsRecordController.FrameIndex / LfsRecordController.project.FPS;
			foreach (AudioLayer layer in LfsRecordController.project.AudioLayers)
			{
				layer.Position = position;
			}
			// Fill only copies what Populate last mixed, so the first buffer must be mixed before
			// the device starts.
			Populate();

			try
			{
				_waveIO.StartPlayback();
			}
			catch (Exception)
			{
				// No sound device, or it refuses the format: playback runs without sound
			}
		}

		public void StopPlayback()
		{
			_waveIO.StopPlayback();
		}

		/// <summary>
		/// Mixes the next buffer: the sum of the audio layers, peak limited, in the device's format
		/// </summary>
		void Populate()
		{
			Int32 ch;
			Int32 i;

			for (ch = 0; ch < NumChannels; ch++)
			{
				// Layers are summed onto these arrays, so each buffer starts from silence.
				Array.Clear(_mix[ch], 0, BufferSamples);
			}

			try
			{
				// A copy: the UI thread may add or remove layers meanwhile
				foreach (AudioLayer layer in new List<AudioLayer>(LfsRecordController.project.AudioLayers))
				{
					Single[][] samples = layer.ReadAudio(_format, BufferSamples, BufferSamples);
					for (ch = 0; ch < NumChannels; ch++)
					{
						for (i = 0; i < BufferSamples; i++)
						{
							_mix[ch][i] += samples[ch][i];
						}
					}
				}
			}
			catch (Exception)
			{
				// Regions or files changed while being read: this buffer keeps what was mixed so far
			}

			// ResetIO only allows 8, 16, 24 or 32 bits, so this is a whole byte count of 1 to 4.
			Int32 bytesPerSample = WordLength / 8;
			Int32 pos = 0;
			for (i = 0; i < BufferSamples; i++)
			{
				for (ch = 0; ch < NumChannels; ch++)
				{
					// Scales the limited sample to the full Int32 range, so every word length
					// takes its top bytes; e.g. 0.5 becomes 1073741823 (0x3FFFFFFF).
					Int32 value = (Int32)(PeakLimiter.Limit(_mix[ch][i]) * 2147483647.0);
					if (bytesPerSample == 1)
					{
						// 8 bit samples are unsigned
						_mixBytes[pos++] = (Byte)((value >> 24) + 128);
					}
					else
					{
						// The most significant bytes, little endian
						for (Int32 k = 4 - bytesPerSample; k < 4; k++)
						{
							// k runs from 4 - bytesPerSample to 3; e.g. 16 bit writes bits 16..23,
							// then 24..31, so 0x3FFFFFFF gives bytes 0xFF, 0x3F.
							_mixBytes[pos++] = (Byte)(value >> (8 * k));
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies the mixed buffer into a wave-out buffer
		/// </summary>
		void Fill(IntPtr data, Int32 size)
		{
			// Math.Min keeps the copy within both the device buffer and _mixBytes.
			Marshal.Copy(_mixBytes, 0, data, Math.Min(size, _mixBytes.Length));
		}
	}
}
