/*
 * Declares a composite presentation event whose payload is a single byte.
 */
using InSimDotNet.Packets;
using Microsoft.Practices.Composite.Presentation.Events;

namespace LFSRecord2.Events.ProjectSettings
{
	public class FpsChangedEvent : CompositePresentationEvent<byte> { }
}
