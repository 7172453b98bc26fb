/*
 * Declares a composite presentation event type whose payload is a ViewportViewChangedEventArgs
 * instance.
 */
using Microsoft.Practices.Composite.Presentation.Events;

namespace LFSRecord2.Events
{
    public class ViewportViewChangedEvent : CompositePresentationEvent<ViewportViewChangedEventArgs> { }
}
