/*
 * Declares a composite presentation event carrying a WorldCamChangedEventArgs payload.
 */
using InSimDotNet.Packets;
using Microsoft.Practices.Composite.Presentation.Events;

namespace LFSRecord2.Events
{
    public class WorldCamChangedEvent : CompositePresentationEvent<WorldCamChangedEventArgs> { }
}
