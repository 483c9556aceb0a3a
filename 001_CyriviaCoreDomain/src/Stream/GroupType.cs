/*
 * Stream group scopes; SYSTEM is 0 and so the default value.
 */
namespace Cyrivia.Core.Domain.Stream
{
    public enum GroupType
    {
        SYSTEM,
        COMPANY,
        GROUP,
    }
}
