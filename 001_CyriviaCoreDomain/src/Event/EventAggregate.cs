/*
 * Bundles an event's payload, its old and new values and a list of receivers; the non-generic form
 * types the values as object.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain.Event
{
    public class EventAggregate : EventAggregate<object> { }
    public class EventAggregate<T>
    {
        public List<EventReceiver> EventReceivers { get; set; }
        public EventData<T> EventData { get; set; }
        public EventPayload EventPayload { get; set; }
    }
}
