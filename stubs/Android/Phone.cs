// Host side of the Android stand-in: the phone that Android.*, Play services and Firebase stand in
// for, as the launcher (stubs/AndroidHost) and tests drive it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Bluetooth;
using Android.Content;
using Android.Gms.Location;
using Android.Hardware;
using Android.Locations;
using Android.OS;

namespace Android.Host
{
    /// <summary>
    /// The phone. Host API:
    /// <list type="bullet">
    /// <item>Start: set <see cref="ManifestPath"/>, <see cref="SystemSettings"/>, <see cref="PlayServicesStatus"/> and
    /// Build.VERSION.SdkInt as wanted, then <see cref="Boot"/> (sets Application.Context) and
    /// <see cref="StartLauncherActivity"/> (the [Activity(MainLauncher = true)] of the app: OnCreate with a new Bundle, OnStart, OnResume).</item>
    /// <item>Main thread: a dedicated thread runs the main-thread queue, with a SynchronizationContext that posts
    /// to it. Every Android callback, Xamarin.Forms BeginInvokeOnMainThread and timer runs there.
    /// <see cref="Post"/>, <see cref="RunOnMainThread(Action)"/> (awaitable) and <see cref="WaitForIdle"/>
    /// (until the queue has been empty for a moment) let a launcher loop or a test wait for the app's work.
    /// Exceptions the app leaves unhandled there are printed and raised as <see cref="Crashed"/>.</item>
    /// <item>Device: <see cref="FeedLocation"/> (a fix for the location listeners), <see cref="SetProviderEnabled"/>,
    /// <see cref="FeedAccelerometer"/> (m/s², to the sensor listeners), <see cref="SendActivity"/> and
    /// <see cref="SendGeofenceTransition"/> (Play services results, sent as intents to the app's service),
    /// <see cref="FireAlarm"/>, <see cref="RunJob"/>, <see cref="SetBluetooth"/> (and <see cref="BluetoothChanged"/>
    /// when the app switches it on).</item>
    /// <item>What the app shows: notifications and alerts are printed on <see cref="Output"/> and kept in
    /// <see cref="Notifications"/> and <see cref="Alerts"/>; <see cref="AnswerAlert"/> answers the newest alert.
    /// A notification action is tapped with its ActionIntent.Send().</item>
    /// <item>State for display: <see cref="CurrentActivity"/>, <see cref="Services"/>, <see cref="LocationRequests"/>,
    /// <see cref="Geofences"/>, <see cref="Alarms"/>, <see cref="Jobs"/>.</item>
    /// </list>
    /// </summary>
    public static class Phone
    {
        sealed class ServiceRecord
        {
            internal Service Service;
            internal bool Started;
            internal int LastStartId;
            internal bool BinderMade;
            internal IBinder Binder;
            internal readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
            internal readonly List<JobParameters> Jobs = new List<JobParameters>();
        }

        static readonly Dictionary<Type, ServiceRecord> services = new Dictionary<Type, ServiceRecord>();
        static readonly AlarmManager alarmManager = new AlarmManager();
        static readonly BluetoothManager bluetoothManager = new BluetoothManager();
        static readonly JobScheduler jobScheduler = new JobScheduler();
        static readonly LocationManager locationManager = new LocationManager();
        static readonly NotificationManager notificationManager = new NotificationManager();
        static readonly PowerManager powerManager = new PowerManager();
        static readonly SensorManager sensorManager = new SensorManager();
        static readonly SortedDictionary<int, Notification> notifications = new SortedDictionary<int, Notification>();
        static readonly List<Alert> alerts = new List<Alert>();
        static long lastFixTime;

        /// <summary>Where notifications, alerts and crashes are printed.</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>The app's AndroidManifest.xml (package name, versionName, versionCode).</summary>
        public static string ManifestPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");

        /// <summary>What GoogleApiAvailability reports and whether GoogleApiClient connects (ConnectionResult codes).</summary>
        public static int PlayServicesStatus { get; set; } = Gms.Common.ConnectionResult.Success;

        /// <summary>Android.Provider.Settings.System values (for example "firebase.test.lab").</summary>
        public static IDictionary<string, string> SystemSettings => ContentResolver.Instance.SystemSettings;

        public static event Action<bool> BluetoothChanged;
        public static event Action<Exception> Crashed;

        public static Activity CurrentActivity { get; private set; }

        /// <summary>Starts the main thread and sets the application context.</summary>
        public static void Boot()
        {
            MainThread.Start();
            Application.Context ??= new Application();
        }

        /// <summary>Creates the app's launcher activity, found in the app's assembly, and runs OnCreate, OnStart, OnResume on the main thread.</summary>
        public static Task<Activity> StartLauncherActivity(Assembly app)
        {
            Boot();
            var type = app.GetTypes().First(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return RunOnMainThread(() => Launch(type));
        }

        static Activity Launch(Type type)
        {
            var a = (Activity)Activator.CreateInstance(type);
            CurrentActivity = a;
            a.Launch();
            return a;
        }

        internal static void StartActivity(Intent intent)
        {
            var type = intent.Component?.Type;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
                Print("[activity] no activity handles " + intent);
            else if (CurrentActivity?.GetType() != type)
                Post(() => Launch(type));
        }

        // ---- Main thread ----

        public static bool IsMainThread => MainThread.IsCurrent;

        public static void Post(Action action) => MainThread.Enqueue(action);

        public static Task RunOnMainThread(Action action) => RunOnMainThread<object>(() =>
        {
            action();
            return null;
        });

        /// <summary>Runs the function on the main thread (at once when called there); the task carries its result or exception.</summary>
        public static Task<T> RunOnMainThread<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Run()
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }
            if (IsMainThread)
                Run();
            else
                Post(Run);
            return done.Task;
        }

        /// <summary>Waits until the main thread has had nothing to do for a moment; false on timeout.</summary>
        public static bool WaitForIdle(TimeSpan timeout) => MainThread.WaitForIdle(timeout);

        internal static void Crash(Exception e)
        {
            Print("FATAL EXCEPTION: " + e);
            Crashed?.Invoke(e);
        }

        internal static void Print(string line)
        {
            lock (Output)
                Output.WriteLine(line);
        }

        // ---- System services ----

        internal static Java.Lang.Object GetSystemService(string name) => name switch
        {
            "alarm" => alarmManager,
            Context.BluetoothService => bluetoothManager,
            "jobscheduler" => jobScheduler,
            Context.LocationService => locationManager,
            Context.NotificationService => notificationManager,
            Context.PowerService => powerManager,
            Context.SensorService => sensorManager,
            _ => null,
        };

        // ---- Services ----

        public static IReadOnlyList<Service> Services
        {
            get
            {
                lock (services)
                    return services.Values.Select(r => r.Service).ToList();
            }
        }

        static ServiceRecord Record(Type type)
        {
            lock (services)
                return services.TryGetValue(type, out var r) ? r : null;
        }

        static ServiceRecord Create(Type type)
        {
            var r = new ServiceRecord { Service = (Service)Activator.CreateInstance(type) };
            lock (services)
                services[type] = r;
            r.Service.OnCreate();
            return r;
        }

        static void DestroyIfUnused(ServiceRecord r)
        {
            if (r.Started || r.Connections.Count > 0 || r.Jobs.Count > 0)
                return;
            lock (services)
                services.Remove(r.Service.GetType());
            r.Service.StopForeground(true);
            r.Service.OnDestroy();
        }

        static Type ServiceType(Intent intent)
        {
            var type = intent.Component?.Type;
            if (type == null || !typeof(Service).IsAssignableFrom(type))
                throw new ArgumentException("Unable to start service " + intent);
            return type;
        }

        internal static ComponentName StartService(Intent intent)
        {
            var type = ServiceType(intent);
            Post(() =>
            {
                var r = Record(type) ?? Create(type);
                r.Started = true;
                r.Service.OnStartCommand(intent, StartCommandFlags.None, ++r.LastStartId);
            });
            return intent.Component;
        }

        internal static bool BindService(Intent intent, IServiceConnection conn, Bind flags)
        {
            var type = ServiceType(intent);
            Post(() =>
            {
                var r = Record(type);
                if (r == null && !flags.HasFlag(Bind.AutoCreate))
                    return;
                r ??= Create(type);
                if (!r.BinderMade)
                {
                    r.Binder = r.Service.OnBind(intent);
                    r.BinderMade = true;
                }
                r.Connections.Add(conn);
                if (r.Binder != null)
                    conn.OnServiceConnected(intent.Component, r.Binder);
            });
            return true;
        }

        /// <summary>Stops the started service if startId is its last start, destroying it once nothing binds it.</summary>
        internal static void StopSelf(Service service, int startId) => Post(() =>
        {
            var r = Record(service.GetType());
            if (r == null || r.Service != service || startId != r.LastStartId)
                return;
            r.Started = false;
            DestroyIfUnused(r);
        });

        // ---- Location and sensors ----

        /// <summary>A fix (now; speed in m/s, bearing in degrees) from the provider, to its listeners on the main thread; the task gives how many got it.</summary>
        public static Task<int> FeedLocation(double latitude, double longitude, float speed, float bearing = 0, float accuracy = 5, double altitude = 0, string provider = LocationManager.GpsProvider)
        {
            var fix = new Location(provider)
            {
                Latitude = latitude, Longitude = longitude, Speed = speed, Bearing = bearing, Accuracy = accuracy, Altitude = altitude,
                Time = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Interlocked.Increment(ref lastFixTime)),
            };
            Interlocked.Exchange(ref lastFixTime, fix.Time);
            return RunOnMainThread(() =>
            {
                var n = locationManager.Deliver(fix);
                if (!locationManager.IsProviderEnabled(provider))
                    return n;
                List<Gms.Location.ILocationListener> fused;
                lock (LocationServices.FusedLocationApi.Listeners)
                    fused = LocationServices.FusedLocationApi.Listeners.ToList();
                foreach (var l in fused)
                    l.OnLocationChanged(fix);
                return n + fused.Count;
            });
        }

        public static Task SetProviderEnabled(string provider, bool enabled) => RunOnMainThread(() => locationManager.SetEnabled(provider, enabled));

        /// <summary>The location listeners' requests, as "provider every N ms, M m".</summary>
        public static IReadOnlyList<string> LocationRequests
        {
            get
            {
                lock (locationManager.Requests)
                    return locationManager.Requests.Select(r => r.Provider + " every " + r.MinTime + " ms, " + r.MinDistance + " m").ToList();
            }
        }

        /// <summary>An accelerometer sample in m/s² (gravity included) to the sensor listeners; the task gives how many got it.</summary>
        public static Task<int> FeedAccelerometer(float x, float y, float z) => RunOnMainThread(() => sensorManager.Deliver(SensorType.Accelerometer, new[] { x, y, z }));

        // ---- Play services ----

        /// <summary>Sends an activity result (a DetectedActivity type) to the intent the app asked activity updates for; false if it asked none.</summary>
        public static bool SendActivity(int activityType, int confidence)
        {
            var updates = ActivityRecognition.ActivityRecognitionApi.Updates;
            if (updates == null)
                return false;
            var fill = new Intent();
            fill.Extras[ActivityRecognitionResult.Extra] = new ActivityRecognitionResult(new[] { new DetectedActivity(activityType, confidence) },
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), SystemClock.ElapsedRealtime());
            updates.Send(fill);
            return true;
        }

        /// <summary>Sends a transition (Geofence.GeofenceTransitionEnter or Exit) of the fences that watch for it to their intents; false if none does.</summary>
        public static bool SendGeofenceTransition(int transition)
        {
            List<IGrouping<PendingIntent, IGeofence>> groups;
            lock (LocationServices.GeofencingApi.Fences)
                groups = LocationServices.GeofencingApi.Fences
                    .Where(f => (((GeofenceBuilder.Fence)f.Fence).TransitionTypes & transition) != 0)
                    .GroupBy(f => f.Intent, f => f.Fence).ToList();
            foreach (var g in groups)
            {
                var fill = new Intent();
                fill.Extras[GeofencingEvent.Extra] = transition;
                fill.Extras[GeofencingEvent.FencesExtra] = g.ToList();
                g.Key.Send(fill);
            }
            return groups.Count > 0;
        }

        public static IReadOnlyList<(string RequestId, double Latitude, double Longitude, float Radius)> Geofences
        {
            get
            {
                lock (LocationServices.GeofencingApi.Fences)
                    return LocationServices.GeofencingApi.Fences.Select(f => (GeofenceBuilder.Fence)f.Fence)
                        .Select(f => (f.RequestId, f.Latitude, f.Longitude, f.Radius)).ToList();
            }
        }

        // ---- Alarms and jobs ----

        public static IReadOnlyList<ScheduledAlarm> Alarms
        {
            get
            {
                lock (alarmManager.Alarms)
                    return alarmManager.Alarms.OrderBy(a => a.TriggerAtMillis).ToList();
            }
        }

        /// <summary>Fires the alarm due first (it is then gone); false if none is set.</summary>
        public static bool FireAlarm()
        {
            ScheduledAlarm next;
            lock (alarmManager.Alarms)
            {
                next = alarmManager.Alarms.OrderBy(a => a.TriggerAtMillis).FirstOrDefault();
                alarmManager.Alarms.Remove(next);
            }
            next?.Operation.Send();
            return next != null;
        }

        public static IReadOnlyList<JobInfo> Jobs
        {
            get
            {
                lock (jobScheduler.Jobs)
                    return jobScheduler.Jobs.ToList();
            }
        }

        /// <summary>Runs the scheduled job now, on the main thread: binds its JobService (created if need be) and calls OnStartJob; false if no such job.</summary>
        public static bool RunJob(int jobId)
        {
            JobInfo job;
            lock (jobScheduler.Jobs)
                job = jobScheduler.Jobs.Find(j => j.Id == jobId);
            if (job == null)
                return false;
            Post(() =>
            {
                var r = Record(job.Service.Type) ?? Create(job.Service.Type);
                var p = new JobParameters(jobId);
                r.Jobs.Add(p);
                if (!((JobService)r.Service).OnStartJob(p))
                    FinishJob(r, p, false);
            });
            return true;
        }

        internal static void JobFinished(JobService service, JobParameters p, bool wantsReschedule) => Post(() =>
        {
            var r = Record(service.GetType());
            if (r != null && r.Jobs.Contains(p))
                FinishJob(r, p, wantsReschedule);
        });

        /// <summary>A finished one-off job is dropped unless rescheduled; the JobService is unbound once it runs no job.</summary>
        static void FinishJob(ServiceRecord r, JobParameters p, bool wantsReschedule)
        {
            r.Jobs.Remove(p);
            lock (jobScheduler.Jobs)
                jobScheduler.Jobs.RemoveAll(j => j.Id == p.JobId && !j.IsPeriodic && !wantsReschedule);
            DestroyIfUnused(r);
        }

        // ---- Bluetooth ----

        /// <summary>Switches the phone's Bluetooth on or off; BluetoothChanged tells of a change.</summary>
        public static void SetBluetooth(bool on)
        {
            var adapter = BluetoothAdapter.DefaultAdapter;
            var state = on ? State.On : State.Off;
            if (adapter.State == state)
                return;
            adapter.State = state;
            BluetoothChanged?.Invoke(on);
        }

        // ---- Notifications ----

        public static IReadOnlyDictionary<int, Notification> Notifications
        {
            get
            {
                lock (notifications)
                    return new Dictionary<int, Notification>(notifications);
            }
        }

        internal static void PostNotification(int id, Notification n)
        {
            lock (notifications)
            {
                if (notifications.TryGetValue(id, out var shown) && shown == n)
                    return;
                notifications[id] = n;
            }
            Print("[notification " + id + "] " + n);
        }

        internal static void CancelNotification(int id)
        {
            lock (notifications)
                if (!notifications.Remove(id))
                    return;
            Print("[notification " + id + " removed]");
        }

        // ---- Alerts ----

        /// <summary>The open alerts (Xamarin.Forms page alerts and Android dialogs), newest last.</summary>
        public static IReadOnlyList<Alert> Alerts
        {
            get
            {
                lock (alerts)
                    return alerts.ToList();
            }
        }

        internal static void OpenAlert(object key, string title, string message, string accept, string cancel, Action<bool> answer)
        {
            var a = new Alert(key, title, message, accept, cancel, answer);
            lock (alerts)
                alerts.Add(a);
            Print("[alert] " + a);
        }

        internal static void CloseAlert(object key)
        {
            lock (alerts)
                alerts.RemoveAll(a => a.Key == key);
        }

        /// <summary>Taps the newest alert's accept button (true) or its cancel button (false); an alert with no accept button takes either as cancel. False if no alert is open.</summary>
        public static bool AnswerAlert(bool accept)
        {
            Alert a;
            lock (alerts)
            {
                a = alerts.LastOrDefault();
                alerts.Remove(a);
            }
            if (a == null)
                return false;
            Post(() => a.Answer(accept && a.Accept != null));
            return true;
        }
    }

    public sealed class ScheduledAlarm
    {
        internal ScheduledAlarm(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            Type = type;
            TriggerAtMillis = triggerAtMillis;
            Operation = operation;
        }

        public AlarmType Type { get; }
        /// <summary>On the clock of the alarm type (SystemClock.ElapsedRealtime for ElapsedRealtimeWakeup).</summary>
        public long TriggerAtMillis { get; }
        public PendingIntent Operation { get; }

        public override string ToString() => Type + " at " + TriggerAtMillis + ": " + Operation;
    }

    public sealed class Alert
    {
        internal Alert(object key, string title, string message, string accept, string cancel, Action<bool> answer)
        {
            Key = key;
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
            Answer = answer;
        }

        internal object Key { get; }
        internal Action<bool> Answer { get; }
        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }

        public override string ToString() => Title + ": " + Message + (Accept != null ? " [" + Accept + "]" : "") + (Cancel != null ? " [" + Cancel + "]" : "");
    }

    /// <summary>The main thread and its queue; its SynchronizationContext posts to the queue.</summary>
    sealed class MainThread : SynchronizationContext
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly MainThread context = new MainThread();
        static readonly Thread thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        static volatile bool busy;
        static long lastWork;

        static MainThread() => thread.Start();

        internal static void Start() { }

        internal static bool IsCurrent => Thread.CurrentThread == thread;

        internal static void Enqueue(Action action)
        {
            Interlocked.Exchange(ref lastWork, Environment.TickCount64);
            queue.Add(action);
        }

        static void Loop()
        {
            SetSynchronizationContext(context);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                busy = true;
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Phone.Crash(e);
                }
                Interlocked.Exchange(ref lastWork, Environment.TickCount64);
                busy = false;
            }
        }

        internal static bool WaitForIdle(TimeSpan timeout)
        {
            if (IsCurrent)
                throw new InvalidOperationException("The main thread cannot wait for itself.");
            var end = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
            while (Environment.TickCount64 < end)
            {
                if (queue.Count == 0 && !busy && Environment.TickCount64 - Interlocked.Read(ref lastWork) >= 100)
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Phone.RunOnMainThread(() => d(state)).GetAwaiter().GetResult();

        public override SynchronizationContext CreateCopy() => this;
    }
}
