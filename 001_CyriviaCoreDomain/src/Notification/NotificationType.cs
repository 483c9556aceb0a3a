/*
 * Notification kinds numbered 0 to 3; Welcome is the default.
 */
namespace Cyrivia.Core.Domain.Notification
{
    public enum NotificationType
    {
        Welcome,
        NotifyAll,
        System,
        PrivateMessage
    }
}
