// Stand-in for Google Play services on Android (Android.Gms.Common, .Common.Apis, .Location): the API client
// connects on the main thread; activity updates, geofences and fused location requests are kept,
// and the host sends their results (Phone.SendActivity, Phone.SendGeofenceTransition,
// Phone.FeedLocation) as Play services does: activity and geofence results as extras of the app's
// PendingIntent.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.Host;
using Android.OS;

namespace Android.Gms.Common
{
    /// <summary>
    /// Imitates Google Play services location APIs on top of a host-set status,
    /// Phone.PlayServicesStatus. The API client connects only when that status is Success, and
    /// Connect reports the outcome later through the main-thread queue. Once connected, the
    /// location, geofencing and activity APIs store the listeners, fences and PendingIntent they
    /// are given, but only for a client built with the matching Api. ActivityRecognitionResult and
    /// GeofencingEvent read results back from intent extras under the keys those classes define.
    /// </summary>
    public class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
        public const int ServiceVersionUpdateRequired = 2;
        public const int ServiceDisabled = 3;

        public ConnectionResult(int statusCode) { ErrorCode = statusCode; }

        public int ErrorCode { get; }
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability() { }

        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        /// <summary>The status the host set (Phone.PlayServicesStatus); Success by default.</summary>
        public int IsGooglePlayServicesAvailable(Context context) => Phone.PlayServicesStatus;

        public bool IsUserResolvableError(int errorCode) => errorCode >= ConnectionResult.ServiceMissing && errorCode <= ConnectionResult.ServiceDisabled;

        public string GetErrorString(int errorCode) => errorCode switch
        {
            ConnectionResult.Success => "SUCCESS",
            ConnectionResult.ServiceMissing => "SERVICE_MISSING",
            ConnectionResult.ServiceVersionUpdateRequired => "SERVICE_VERSION_UPDATE_REQUIRED",
            ConnectionResult.ServiceDisabled => "SERVICE_DISABLED",
            _ => "UNKNOWN_ERROR_CODE(" + errorCode + ")",
        };

        /// <summary>
        /// Here requestCode is ignored and the dialog has only a title and a message, with no
        /// button. The Play services dialog uses requestCode to report back to the activity and
        /// offers a button to resolve the error.
        /// </summary>
        public Dialog GetErrorDialog(Activity activity, int errorCode, int requestCode) => new AlertDialog.Builder(activity)
            .SetTitle("Google Play services")
            .SetMessage("This app won't run unless Google Play services is available on your phone: " + GetErrorString(errorCode))
            .Create();
    }
}

namespace Android.Gms.Common.Apis
{
    public sealed class Api : Java.Lang.Object
    {
        internal Api(string name) { Name = name; }

        internal string Name { get; }
    }

    public class PendingResult : Java.Lang.Object
    {
        internal PendingResult() { }
    }

    public class GoogleApiClient : Java.Lang.Object
    {
        readonly IConnectionCallbacks callbacks;
        readonly IOnConnectionFailedListener failed;
        readonly List<Api> apis;

        GoogleApiClient(IConnectionCallbacks callbacks, IOnConnectionFailedListener failed, List<Api> apis)
        {
            this.callbacks = callbacks;
            this.failed = failed;
            this.apis = apis;
        }

        public bool IsConnected { get; private set; }

        /// <summary>Connects later, on the main thread: OnConnected, or OnConnectionFailed when Play services is not available.</summary>
        public void Connect() => Phone.Post(() =>
        {
            var status = Phone.PlayServicesStatus;
            IsConnected = status == Common.ConnectionResult.Success;
            if (IsConnected)
                callbacks.OnConnected(null);
            else
                failed.OnConnectionFailed(new Common.ConnectionResult(status));
        });

        public void Disconnect() => IsConnected = false;

        internal void Require(Api api)
        {
            if (!apis.Contains(api))
                throw new InvalidOperationException("GoogleApiClient is not configured to use " + api.Name);
            if (!IsConnected)
                throw new InvalidOperationException("GoogleApiClient is not connected yet.");
        }

        public interface IConnectionCallbacks
        {
            void OnConnected(Bundle connectionHint);
            void OnConnectionSuspended(int cause);
        }

        public interface IOnConnectionFailedListener
        {
            void OnConnectionFailed(Common.ConnectionResult result);
        }

        public sealed class Builder : Java.Lang.Object
        {
            readonly IConnectionCallbacks callbacks;
            readonly IOnConnectionFailedListener failed;
            readonly List<Api> apis = new List<Api>();

            /// <summary>
            /// The context is ignored in this stub; Play services uses it to reach the service.
            /// </summary>
            public Builder(Context context, IConnectionCallbacks connectedListener, IOnConnectionFailedListener connectionFailedListener)
            {
                callbacks = connectedListener;
                failed = connectionFailedListener;
            }

            public Builder AddApi(Api api) { apis.Add(api); return this; }

            public GoogleApiClient Build() => new GoogleApiClient(callbacks, failed, new List<Api>(apis));
        }
    }
}

namespace Android.Gms.Location
{
    public interface ILocationListener
    {
        void OnLocationChanged(Android.Locations.Location location);
    }

    public class LocationRequest : Java.Lang.Object
    {
        public int Priority { get; private set; } = 102;
        public long Interval { get; private set; } = 3600000;
        public long FastestInterval { get; private set; } = 600000;
        public float SmallestDisplacement { get; private set; }
        public long MaxWaitTime { get; private set; }

        public LocationRequest SetPriority(int priority) { Priority = priority; return this; }
        public LocationRequest SetInterval(long millis) { Interval = millis; return this; }
        public LocationRequest SetFastestInterval(long millis) { FastestInterval = millis; return this; }
        public LocationRequest SetSmallestDisplacement(float meters) { SmallestDisplacement = meters; return this; }
        public LocationRequest SetMaxWaitTime(long millis) { MaxWaitTime = millis; return this; }
    }

    public sealed class FusedLocationProviderApi
    {
        internal readonly List<ILocationListener> Listeners = new List<ILocationListener>();

        internal FusedLocationProviderApi() { }

        /// <summary>The listener then gets every fix the phone is fed, on the main thread.</summary>
        public PendingResult RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener, Looper looper)
        {
            // The request and looper are ignored here, so interval, fastest interval, priority and
            // smallest displacement never thin out the fixes the listener gets, as they do in Play
            // services.
            client.Require(LocationServices.API);
            lock (Listeners)
                if (!Listeners.Contains(listener))
                    Listeners.Add(listener);
            return new PendingResult();
        }
    }

    public sealed class GeofencingApi
    {
        internal readonly List<(IGeofence Fence, PendingIntent Intent)> Fences = new List<(IGeofence, PendingIntent)>();

        internal GeofencingApi() { }

        /// <summary>Keeps the fences (one of the same request id is replaced); their transitions are sent to the PendingIntent.</summary>
        public PendingResult AddGeofences(GoogleApiClient client, GeofencingRequest geofencingRequest, PendingIntent pendingIntent)
        {
            client.Require(LocationServices.API);
            lock (Fences)
                foreach (var f in geofencingRequest.Geofences)
                {
                    Fences.RemoveAll(x => x.Fence.RequestId == f.RequestId);
                    Fences.Add((f, pendingIntent));
                }
            return new PendingResult();
        }

        public PendingResult RemoveGeofences(GoogleApiClient client, PendingIntent pendingIntent)
        {
            client.Require(LocationServices.API);
            lock (Fences)
                Fences.RemoveAll(x => x.Intent == pendingIntent);
            return new PendingResult();
        }
    }

    public static class LocationServices
    {
        public static readonly Api API = new Api("LocationServices.API");
        public static FusedLocationProviderApi FusedLocationApi { get; } = new FusedLocationProviderApi();
        public static GeofencingApi GeofencingApi { get; } = new GeofencingApi();
    }

    public sealed class ActivityRecognitionApi
    {
        internal PendingIntent Updates;

        internal ActivityRecognitionApi() { }

        /// <summary>Activity results then go to the PendingIntent (Phone.SendActivity).</summary>
        public PendingResult RequestActivityUpdates(GoogleApiClient client, long detectionIntervalMillis, PendingIntent callbackIntent)
        {
            // detectionIntervalMillis is ignored in this stub, whereas Play services uses it as
            // the wanted time between activity results.
            client.Require(ActivityRecognition.API);
            Updates = callbackIntent;
            return new PendingResult();
        }
    }

    public static class ActivityRecognition
    {
        public static readonly Api API = new Api("ActivityRecognition.API");
        public static ActivityRecognitionApi ActivityRecognitionApi { get; } = new ActivityRecognitionApi();
    }

    public class DetectedActivity : Java.Lang.Object
    {
        public const int InVehicle = 0;
        public const int OnFoot = 2;
        public const int Still = 3;
        public const int Unknown = 4;
        public const int Walking = 7;
        public const int Running = 8;

        public DetectedActivity(int activityType, int confidence)
        {
            Type = activityType;
            Confidence = confidence;
        }

        public int Type { get; }
        public int Confidence { get; }

        public override string ToString() => "DetectedActivity [type=" + Type + ", confidence=" + Confidence + "]";
    }

    public class ActivityRecognitionResult : Java.Lang.Object
    {
        internal const string Extra = "com.google.android.location.internal.EXTRA_ACTIVITY_RESULT";

        public ActivityRecognitionResult(IList<DetectedActivity> probableActivities, long time, long elapsedRealtimeMillis)
        {
            ProbableActivities = probableActivities;
            Time = time;
            ElapsedRealtimeMillis = elapsedRealtimeMillis;
        }

        public IList<DetectedActivity> ProbableActivities { get; }
        public long Time { get; }
        public long ElapsedRealtimeMillis { get; }
        public DetectedActivity MostProbableActivity => ProbableActivities.OrderByDescending(a => a.Confidence).First();

        public int GetActivityConfidence(int activityType) => ProbableActivities.FirstOrDefault(a => a.Type == activityType)?.Confidence ?? 0;

        public static bool HasResult(Intent intent) => intent != null && intent.Extras.ContainsKey(Extra);

        public static ActivityRecognitionResult ExtractResult(Intent intent) => HasResult(intent) ? (ActivityRecognitionResult)intent.Extras[Extra] : null;
    }

    public interface IGeofence
    {
        string RequestId { get; }
    }

    public static class Geofence
    {
        public const int GeofenceTransitionEnter = 1;
        public const int GeofenceTransitionExit = 2;
    }

    public class GeofenceBuilder : Java.Lang.Object
    {
        string requestId;
        double latitude, longitude;
        float radius;
        long expiration;
        int transitions;

        public GeofenceBuilder SetRequestId(string requestId) { this.requestId = requestId; return this; }

        public GeofenceBuilder SetCircularRegion(double latitude, double longitude, float radius)
        {
            this.latitude = latitude;
            this.longitude = longitude;
            this.radius = radius;
            return this;
        }

        public GeofenceBuilder SetExpirationDuration(long durationMillis) { expiration = durationMillis; return this; }
        public GeofenceBuilder SetTransitionTypes(int transitionTypes) { transitions = transitionTypes; return this; }

        public IGeofence Build() => new Fence(requestId, latitude, longitude, radius, expiration, transitions);

        internal sealed record Fence(string RequestId, double Latitude, double Longitude, float Radius, long ExpirationDuration, int TransitionTypes) : IGeofence;
    }

    public class GeofencingRequest : Java.Lang.Object
    {
        public const int InitialTriggerEnter = 1;
        public const int InitialTriggerExit = 2;

        internal IList<IGeofence> Geofences { get; private set; }
        internal int InitialTrigger { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly List<IGeofence> fences = new List<IGeofence>();
            int initialTrigger = InitialTriggerEnter;

            public Builder SetInitialTrigger(int initialTrigger) { this.initialTrigger = initialTrigger; return this; }
            public Builder AddGeofences(IList<IGeofence> geofences) { fences.AddRange(geofences); return this; }

            public GeofencingRequest Build() => new GeofencingRequest { Geofences = fences.ToArray(), InitialTrigger = initialTrigger };
        }
    }

    /// <summary>A geofence transition read from an intent; an intent without one gives transition -1 and no fences.</summary>
    public class GeofencingEvent : Java.Lang.Object
    {
        internal const string Extra = "com.google.android.location.intent.extra.transition";
        internal const string FencesExtra = "com.google.android.location.intent.extra.geofence_list";

        GeofencingEvent() { }

        /// <summary>
        /// HasError is never set in this stub, so it is always false; Play services sets it when
        /// the intent carries an error code instead of a transition.
        /// </summary>
        public bool HasError { get; private set; }
        public int GeofenceTransition { get; private set; } = -1;
        public IList<IGeofence> TriggeringGeofences { get; private set; }

        public static GeofencingEvent FromIntent(Intent intent)
        {
            var e = new GeofencingEvent();
            if (intent.Extras.TryGetValue(Extra, out var t))
            {
                e.GeofenceTransition = (int)t;
                e.TriggeringGeofences = (IList<IGeofence>)intent.Extras[FencesExtra];
            }
            return e;
        }
    }
}
