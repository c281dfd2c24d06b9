/*
 * Posts local notifications for the shared code. Debug, StartStop and TripScore notifications are
 * dropped when their setting is off. Every other class goes to the system notification manager,
 * with the action as title and the body as text.
 */
using System.Threading;
using Android.App;
using Android.Content;
using LorroLio.Helpers;
using LorroLio.Services;
using Xamarin.Forms;
using ZensaRen.Droid.Services;

[assembly: Dependency(typeof(LocalNotification))]
namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// Shows a notification when its class is switched on in Settings; Always and Remote are always shown.
    /// </summary>
    public class LocalNotification : ILocalNotification
    {
        /// <summary>
        /// Static, so all instances share one counter. Interlocked.Increment gives the first post
        /// id 1001 and each later one a new id, so a post does not replace an earlier notification.
        /// </summary>
        private static int lastId = 1000;

        public void RaiseLocalNotification(NotificationClass NotificationClass, string action, string body)
        {
            if ((NotificationClass == NotificationClass.Debug && !Settings.DebugNotifications) ||
                (NotificationClass == NotificationClass.StartStop && !Settings.StartStopNotifications) ||
                (NotificationClass == NotificationClass.TripScore && !Settings.ScoreNotifications))
            {
                return;
            }

            var context = Android.App.Application.Context;
            var notification = new Notification.Builder(context)
                .SetContentTitle(action)
                .SetContentText(body)
                .SetSmallIcon(Settings.AppIconSmall)
                .Build();
            var manager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            manager.Notify(Interlocked.Increment(ref lastId), notification);
        }
    }
}
