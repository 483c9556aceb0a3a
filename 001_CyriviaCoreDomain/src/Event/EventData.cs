/*
 * Holds a value before and after an event, typed by T.
 */
namespace Cyrivia.Core.Domain.Event
{
    public class EventData<T>
    {
        public T oldValue { get; set; }
        public T newValue { get; set; }
    }
}
