namespace LFSRecord2.View.Structures
{
    public enum ValueEditControlDisplayTypes
    {
        Plain,
        Timestamp,
        FrameTimestamp
    }
}
