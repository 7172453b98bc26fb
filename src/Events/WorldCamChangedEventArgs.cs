/*
 * Carries the sender and the new camera for a world-camera change.
 */
using LFSRecord2.Structures;

namespace LFSRecord2.Events
{
	public struct WorldCamChangedEventArgs
	{
		public object Sender { get; set; }
		public LfsCamera Cam { get; set; }
	}
}
