/*
 * Declares two event types for the composite event aggregator: one carries layer property change
 * arguments, the other carries a frame rate as a single byte.
 */
using Microsoft.Practices.Composite.Presentation.Events;
using System.Windows.Media.Animation;
using Microsoft.Practices.Composite.Events;
using LFSRecord2.Model;
using LFSRecord2.Structures;
using System.Windows.Media.Media3D;
using System.Windows;

namespace LFSRecord2.Events
{
    public class CompLayerPropertyChangedEvent : CompositePresentationEvent<CompLayerPropertyChangedEventArgs> { }

    public class FPSChangedEvent : CompositePresentationEvent<byte>
    {
        public FPSChangedEvent() : base()
        {
        }
    }
}
