/*
 * Remote call kinds; UNDEFINED is 0 and so the default value.
 */
namespace Cyrivia.Core.Domain.RemoteCall
{
    public enum RemoteCallType
    {
        UNDEFINED,
        ACTIVITY,
        COLOR_PROCESSOR,
    }
}
