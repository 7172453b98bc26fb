/*
 * Declares a delegate type that hands an LFSReplaySectionInfo object to a listener.
 */
namespace LFSRecord2.Structures
{
    public delegate void LFSReplayInfoCallback(LFSReplaySectionInfo LFSRinfo);
}
