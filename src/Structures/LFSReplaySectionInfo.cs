/*
 * Describes one replay section: its name and error status, its length, its frame range, and the
 * sub-range chosen for recording.
 */
using Spark.Packets;

namespace LFSRecord2.Structures
{
    public class LFSReplaySectionInfo
    {
        public ReplayError ReplayError;
        public string ReplayName;
        public uint ReplayLength;
        public int StartFrameIndex;
        public int EndFrameIndex;
        public int NumFrames;
        public int RecordStartFrameIndex;
        public int RecordEndFrameIndex;
    }
}
