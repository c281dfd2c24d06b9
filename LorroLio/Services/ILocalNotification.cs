/*
 * Raises a local notification with a NotificationClass, action text and body.
 */
namespace LorroLio.Services
{
    public interface ILocalNotification
    {
        void RaiseLocalNotification(NotificationClass NotificationClass, string action, string body);
    }
}
