// Stand-in for Android (Android.App): the application context, activities, services, pending
// intents, the alarm manager, dialogs and notifications. The phone behind them is Android.Host.Phone.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.Host;
using Android.OS;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        /// <summary>The application context; set by Phone.Boot.</summary>
        public static Context Context { get; internal set; }
    }

    public class Activity : ContextWrapper
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }

        internal void Launch()
        {
            // This stub always passes a new, empty Bundle, unlike Android, which passes null to
            // OnCreate when there is no saved state.
            OnCreate(new Bundle());
            OnStart();
            OnResume();
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1,
    }

    [Flags]
    public enum StartCommandFlags
    {
        None = 0,
    }

    public abstract class Service : ContextWrapper
    {
        internal int ForegroundId;

        public virtual void OnCreate() { }
        public virtual void OnDestroy() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);

        /// <summary>Shows the notification for as long as the service is in the foreground.</summary>
        public void StartForeground(int id, Notification notification) { ForegroundId = id; Phone.PostNotification(id, notification); }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && ForegroundId != 0)
                Phone.CancelNotification(ForegroundId);
            ForegroundId = 0;
        }
    }

    /// <summary>Handles each start intent on a worker thread, one at a time, then stops itself.</summary>
    public abstract class IntentService : Service
    {
        Task work = Task.CompletedTask;

        /// <summary>
        /// The name is ignored in this stub; Android uses it to name the worker thread.
        /// </summary>
        protected IntentService(string name) { }
        protected IntentService() { }

        protected abstract void OnHandleIntent(Intent intent);

        public override IBinder OnBind(Intent intent) => null;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            lock (this)
                work = work.ContinueWith(_ =>
                {
                    try
                    {
                        OnHandleIntent(intent);
                    }
                    catch (Exception e)
                    {
                        Phone.Crash(e);
                    }
                    Phone.StopSelf(this, startId);
                }, TaskScheduler.Default);
            return StartCommandResult.NotSticky;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
        public int Priority { get; set; }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x08000000,
        NoCreate = 0x20000000,
    }

    /// <summary>
    /// An intent the phone sends later on the app's behalf. As on Android, asking again for the same
    /// kind, request code and intent (extras aside) gives the same PendingIntent; UpdateCurrent
    /// replaces its extras, NoCreate returns null when there is none.
    /// </summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        enum Kind { Activity, Broadcast, Service }

        static readonly List<PendingIntent> all = new List<PendingIntent>();
        readonly Kind kind;
        readonly int requestCode;
        Intent intent;

        PendingIntent(Kind kind, int requestCode, Intent intent)
        {
            this.kind = kind;
            this.requestCode = requestCode;
            this.intent = intent;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(Kind.Activity, requestCode, intent, flags);
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(Kind.Broadcast, requestCode, intent, flags);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(Kind.Service, requestCode, intent, flags);

        static PendingIntent Get(Kind kind, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (all)
            {
                var p = all.Find(x => x.kind == kind && x.requestCode == requestCode && x.intent.FilterEquals(intent));
                if (p == null)
                {
                    if (flags.HasFlag(PendingIntentFlags.NoCreate))
                        return null;
                    p = new PendingIntent(kind, requestCode, new Intent(intent));
                    all.Add(p);
                }
                else if (flags.HasFlag(PendingIntentFlags.UpdateCurrent))
                    p.intent = new Intent(intent);
                return p;
            }
        }

        public void Send() => Send(null);

        /// <summary>Sends the intent, with the extras of fillIn added (as Play services adds its results).</summary>
        internal void Send(Intent fillIn)
        {
            Intent i;
            lock (all)
                i = new Intent(intent);
            if (fillIn != null)
                foreach (var e in fillIn.Extras)
                    i.Extras[e.Key] = e.Value;
            if (kind == Kind.Service)
                Phone.StartService(i);
            else if (kind == Kind.Activity)
                Phone.StartActivity(i);
            // No broadcast receiver is registered with the phone, so a broadcast reaches nobody.
        }

        public override string ToString() => kind + " " + intent;
    }

    public enum AlarmType
    {
        ElapsedRealtimeWakeup = 2,
    }

    /// <summary>Keeps the alarms set; the host fires them (Phone.FireAlarm). Setting an alarm for the same PendingIntent replaces it.</summary>
    public sealed class AlarmManager : Java.Lang.Object
    {
        internal readonly List<ScheduledAlarm> Alarms = new List<ScheduledAlarm>();

        internal AlarmManager() { }

        public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            lock (Alarms)
            {
                Alarms.RemoveAll(a => a.Operation == operation);
                Alarms.Add(new ScheduledAlarm(type, triggerAtMillis, operation));
            }
        }
    }

    public class Dialog : Java.Lang.Object
    {
        internal string Title, Message, PositiveText;
        internal EventHandler<DialogClickEventArgs> Positive;

        /// <summary>Opens the dialog as the phone's current alert (Phone.Alerts).</summary>
        public void Show() => Phone.OpenAlert(this, Title, Message, PositiveText, null, yes =>
        {
            if (yes && Positive != null)
                Positive(this, new DialogClickEventArgs(-1));
            Dismiss();
        });

        public void Dismiss() => Phone.CloseAlert(this);
    }

    public class AlertDialog : Dialog
    {
        public class Builder : Java.Lang.Object
        {
            string title, message, positiveText;
            EventHandler<DialogClickEventArgs> positive;

            public Builder(Context context) { }

            public Builder SetTitle(string title) { this.title = title; return this; }
            public Builder SetMessage(string message) { this.message = message; return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                positiveText = text;
                positive = handler;
                return this;
            }

            /// <summary>The dialog as built so far; later changes to the builder do not reach it.</summary>
            public AlertDialog Create() => new AlertDialog { Title = title, Message = message, PositiveText = positiveText, Positive = positive };
        }
    }

    public sealed class Notification : Java.Lang.Object
    {
        public string Title { get; private set; }
        public string Text { get; private set; }
        public int SmallIcon { get; private set; }
        public bool Ongoing { get; private set; }
        public PendingIntent ContentIntent { get; private set; }
        public IReadOnlyList<Action> Actions { get; private set; }

        public override string ToString()
        {
            var s = Title + ": " + Text;
            foreach (var a in Actions)
                s += " [" + a.Title + "]";
            return s;
        }

        public sealed class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();
            readonly List<Action> actions = new List<Action>();

            public Builder(Context context) { }

            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Builder SetOngoing(bool ongoing) { n.Ongoing = ongoing; return this; }
            public Builder AddAction(Action action) { actions.Add(action); return this; }

            public Notification Build() => new Notification
            {
                Title = n.Title, Text = n.Text, SmallIcon = n.SmallIcon, Ongoing = n.Ongoing,
                ContentIntent = n.ContentIntent, Actions = actions.ToArray(),
            };
        }

        public sealed class Action : Java.Lang.Object
        {
            public int Icon { get; private set; }
            public string Title { get; private set; }
            public PendingIntent ActionIntent { get; private set; }

            public sealed class Builder : Java.Lang.Object
            {
                readonly Action a;

                public Builder(int icon, string title, PendingIntent intent) { a = new Action { Icon = icon, Title = title, ActionIntent = intent }; }

                public Action Build() => a;
            }
        }
    }

    /// <summary>Shows notifications: the phone prints them and keeps them (Phone.Notifications) until cancelled.</summary>
    public sealed class NotificationManager : Java.Lang.Object
    {
        internal NotificationManager() { }

        public void Notify(int id, Notification notification) => Phone.PostNotification(id, notification);
        public void Cancel(int id) => Phone.CancelNotification(id);
    }
}
