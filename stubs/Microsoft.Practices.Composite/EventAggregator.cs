// A small replacement for Prism's event aggregator (Microsoft.Practices.Composite), written for
// LFSRecord2 from its calls: the aggregator hands out one event instance per event type.
using System;
using System.Collections.Generic;

namespace Microsoft.Practices.Composite.Events
{
    public class EventAggregator
    {
        private readonly Dictionary<Type, object> _events = new Dictionary<Type, object>();

        /// <summary>
        /// The single instance of the event type, created on first request
        /// </summary>
        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            lock (_events)
            {
                object ev;
                if (!_events.TryGetValue(typeof(TEvent), out ev))
                {
                    ev = new TEvent();
                    _events.Add(typeof(TEvent), ev);
                }
                return (TEvent)ev;
            }
        }
    }
}
