/*
 * Declares four delegate types: two pass replay data, one passes a ReplayError, and one passes a
 * double progress value.
 */
using Spark.Packets;

namespace LFSRecord2.Structures
{
    public delegate void LFSReplayMCIRecordCallback(LFSReplayData replayData);
    public delegate void LFSReplayMCIRecordErrorCallback(ReplayError ripError);
    public delegate void LFSReplayMCIRecordProgressCallback(double complete);
    public delegate void LFSReplayPlayersCollectionCallback(LFSReplayData replayData);
}
