namespace Cyrivia.Core.Domain.Event
{
    /// <summary>
    /// Receiver of an event.
    /// </summary>
    public class EventReceiver
    {
    }
}
