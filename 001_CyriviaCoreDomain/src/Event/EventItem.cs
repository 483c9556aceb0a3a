/*
 * Like EventAggregate, but EventReceivers holds a single EventReceiver, not a list.
 */
namespace Cyrivia.Core.Domain.Event
{
    public class EventItem : EventItem<object> { }
    public class EventItem<T> {
        public EventReceiver EventReceivers { get; set; }
        public EventData<T> EventData { get; set; }
        public EventPayload EventPayload { get; set; }
    }
}
