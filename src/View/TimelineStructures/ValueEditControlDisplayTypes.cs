/*
 * Lists three display modes: plain, timestamp and frame timestamp.
 */
namespace LFSRecord2.View.TimelineStructures
{
    public enum ValueEditControlDisplayTypes
    {
        Plain,
        Timestamp,
        FrameTimestamp
    }
}
