using InSimDotNet.Packets;

namespace LFSRecord2.Model
{
    /// <summary>
    /// Called when LFS refuses to load or seek a replay during playback or recording
    /// </summary>
    public delegate void ReplayErrorCallback(ReplayError error);
}
