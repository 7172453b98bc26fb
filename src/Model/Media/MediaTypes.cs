namespace LFSRecord2.Model.Media
{
	/// <summary>
	/// The kinds of media in the media bin (saved as Int32 in the project file)
	/// </summary>
	public enum MediaTypes
	{
		/// <summary>
		/// Stored as Int32 by position, so new kinds go at the end; reordering changes the meaning
		/// of saved projects.
		/// </summary>
		None,
		ReplayData,
		Audio
	}

	/// <summary>
	/// Whether a media object's file could be loaded
	/// </summary>
	public enum MediaFileStatus
	{
		/// <summary>
		/// The state before any load has been attempted.
		/// </summary>
		None,
		Loaded,
		NotFound,
		NotLoaded
	}

	/// <summary>
	/// The icon shown with a media object in the media bin
	/// </summary>
	public enum MediaIconTypes
	{
		/// <summary>
		/// There is no None here, so the default value is ReplayData.
		/// </summary>
		ReplayData,
		Audio
	}

	/// <summary>
	/// Names the audio file of an audio region and its index in the media bin (-1 if not in the bin)
	/// </summary>
	public struct MediaAudioIdent
	{
		public string AudioFilePath { get; set; }
		public int MediaIndex { get; set; }
	}
}
