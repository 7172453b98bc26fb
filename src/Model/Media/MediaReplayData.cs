using System;
using LFSRecord2.Model.Replay;

namespace LFSRecord2.Model.Media
{
	/// <summary>
	/// A replay data file (.lfsrd) in the media bin
	/// </summary>
	public class MediaReplayData : MediaBase
	{
		public ReplayData RData { get; private set; }

		public MediaReplayData(String filePath)
		{
			MediaType = MediaTypes.ReplayData;
			MediaIconType = MediaIconTypes.ReplayData;
			FilePath = filePath;
			ReloadFile();
		}

		protected override void LoadFile()
		{
			// Loaded into a local and assigned only after Load returns, so a failed load keeps the
			// previous RData.
			ReplayData rData = new ReplayData();
			rData.Load(FilePath);
			RData = rData;
		}
	}
}
