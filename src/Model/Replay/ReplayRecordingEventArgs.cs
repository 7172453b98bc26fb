/*
 * Defines two event payloads for replay recording, each set only in its constructor: one carries a
 * double progress value, the other the ReplayData produced on completion.
 */
using System;

namespace LFSRecord2.Model.Replay
{
	public class ReplayRecordingProgressEventArgs : EventArgs
	{
		// Properties
		public double Progress { get; private set; }

		// Constructor
		public ReplayRecordingProgressEventArgs(double progress) {
			Progress = progress;
		}
	}
	
	
	
	// ReplayRecordingCompletedEventArgs Class
	public class ReplayRecordingCompletedEventArgs : EventArgs
	{
		// Properties
		public ReplayData RData { get; private set; }

		// Constructor
		public ReplayRecordingCompletedEventArgs(ReplayData rData)
		{
			RData = rData;
		}
	}
}
