/*
 * Declares a composite presentation event type that carries a single double payload to its
 * subscribers.
 */
using Microsoft.Practices.Composite.Presentation.Events;

namespace LFSRecord2.Events
{
    public class ViewportScaleChangedEvent : CompositePresentationEvent<double> { }

}
