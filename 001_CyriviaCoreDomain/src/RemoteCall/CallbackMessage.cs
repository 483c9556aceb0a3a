/*
 * Wraps a payload of type T with an action name and a RemoteCallType.
 */
namespace Cyrivia.Core.Domain.RemoteCall
{
    public class CallbackMessage<T> 
    {
        public string action { get; set; }
        public T payload { get; set; }
        public RemoteCallType type { get; set; }
    }
}
