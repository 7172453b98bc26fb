/*
 * A plain struct that pairs a replay name and an offset, each with its own has-event flag.
 */
namespace LFSRecord2.Structures 
{
    public struct ReplayInfo
    {
        public string ReplayName;
        public double ReplayOffset;
        public bool HasReplayNameEvent;
        public bool HasReplayOffsetEvent;
    }
}
