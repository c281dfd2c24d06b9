/*
 * Categories passed to ILocalNotification.RaiseLocalNotification to classify each notification.
 */
namespace LorroLio.Services
{
    public enum NotificationClass
    {
        Debug = 0,
        StartStop = 1,
        Remote = 2,
        TripScore = 3,
        Always = 4
    }
}
