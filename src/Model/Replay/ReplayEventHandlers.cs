namespace LFSRecord2.Model.Replay
{
    public delegate void ReplayCheckCompletedEventHandler(object sender, ReplayCheckCompletedEventArgs e);

    /// <summary>
    /// e.RData carries the replay data that the recording produced.
    /// </summary>
    public delegate void ReplayRecordingCompletedEventHandler(object sender, ReplayRecordingCompletedEventArgs e);

    public delegate void ReplayRecordingErrorEventHandler(object sender, ReplayRecordingErrorEventArgs e);
}
