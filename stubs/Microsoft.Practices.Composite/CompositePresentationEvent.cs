// A small replacement for Prism's CompositePresentationEvent (Microsoft.Practices.Composite), written
// for LFSRecord2 from its calls: subscribers are called on the publisher's thread, or, with
// ThreadOption.UIThread, posted to the thread that subscribed (the WPF dispatcher's, through its
// synchronization context), even when Publish runs on another thread such as InSim's receive thread.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Practices.Composite.Presentation.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread
    }

    public class CompositePresentationEvent<TPayload>
    {
        private class Subscription
        {
            public Action<TPayload> Action;
            public SynchronizationContext Context;
        }

        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public void Subscribe(Action<TPayload> action)
        {
            Subscribe(action, ThreadOption.PublisherThread);
        }

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            if (action == null)
                throw new ArgumentNullException("action");
            Subscription s = new Subscription { Action = action };
            if (threadOption == ThreadOption.UIThread)
                s.Context = SynchronizationContext.Current;
            lock (_subscriptions)
            {
                _subscriptions.Add(s);
            }
        }

        public void Unsubscribe(Action<TPayload> action)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => s.Action == action);
            }
        }

        public void Publish(TPayload payload)
        {
            Subscription[] subscriptions;
            lock (_subscriptions)
            {
                subscriptions = _subscriptions.ToArray();
            }
            foreach (Subscription s in subscriptions)
            {
                if (s.Context == null)
                    s.Action(payload);
                else
                    s.Context.Post(p => s.Action((TPayload)p), payload);
            }
        }
    }
}
