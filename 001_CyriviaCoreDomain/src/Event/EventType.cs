/*
 * Event kinds numbered from 1, so the default value 0 matches none.
 */
namespace Cyrivia.Core.Domain.Event
{
    public enum EventType
    {
        OnCreate = 1,
        OnChange = 2,
        OnDelete = 3
    }
}
