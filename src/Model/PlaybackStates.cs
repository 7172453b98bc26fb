namespace LFSRecord2.Model
{
    /// <summary>
    /// What the controller is doing with the timeline: nothing, playing it (with or without a replay in LFS), or recording it frame by frame
    /// </summary>
    public enum PlaybackStates
    {
        /// <summary>
        /// Stopped is the only state in which loading a project skips the call to StopPlayback.
        /// </summary>
        Stopped,
        Playing,
        PlayingReplay,
        Recording,
        RecordingReplay
    }
}
