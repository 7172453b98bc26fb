using Microsoft.Practices.Composite.Events;

namespace LFSRecord2.Events
{
    /// <summary>
    /// Holds the event service through which all parts of the program publish and subscribe
    /// </summary>
    public static class ServicesFactory
    {
        private static readonly EventAggregator _eventService = new EventAggregator();
        public static EventAggregator EventService
        {
            get
            {
                return _eventService;
            }
        }
    }
}
