using System;
using LFSRecord2.Model.Sound;

namespace LFSRecord2.Model.Media
{
	/// <summary>
	/// A WAV or AIFF audio file in the media bin
	/// </summary>
	public class MediaAudio : MediaBase
	{
		/// <summary>
		/// The file's sample data; the audio regions that use this file read it
		/// </summary>
		public WaveStream AudioStream { get; private set; }

		public MediaAudio(String filePath)
		{
			MediaType = MediaTypes.Audio;
			MediaIconType = MediaIconTypes.Audio;
			FilePath = filePath;
			// Runs after FilePath is set because loading reads it. A missing or unreadable file
			// sets FileStatus instead of failing construction.
			ReloadFile();
		}

		protected override void LoadFile()
		{
			// The previous stream is left open: audio regions may still be reading it
			AudioStream = new WaveStream(FilePath);
		}
	}
}
