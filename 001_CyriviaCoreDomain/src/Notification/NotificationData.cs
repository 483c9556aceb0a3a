/*
 * Declares no members, so it carries no data of its own.
 */
namespace Cyrivia.Core.Domain.Notification
{
    public class NotificationData
    {

    }
}
