namespace LFSRecord2.Model.Replay
{
    /// <summary>
    /// Type of an LFS replay, from its file extension
    /// </summary>
    public enum ReplayTypes
    {
        /// <summary>
        /// First member, so it is the default value: no replay type.
        /// </summary>
        NoReplay,
        Spr,
        Mpr,
    }
}
