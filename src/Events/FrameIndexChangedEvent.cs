/*
 * Aggregator event announcing a new current frame; its payload carries the sender, the frame
 * index, the elapsed time and flags to refresh current values and the replay position.
 */
using Microsoft.Practices.Composite.Presentation.Events;

namespace LFSRecord2.Events
{
    public class FrameIndexChangedEvent : CompositePresentationEvent<FrameIndexChangedEventArgs> { }

    public struct FrameIndexChangedEventArgs
    {
        public object Sender { get; set; }
        public int NewFrameIndex { get; set; }
        public bool UpdateCurrentValues { get; set; }
        public bool UpdateReplayPosition { get; set; }
        public double ElapsedTime { get; set; }
    }
}
