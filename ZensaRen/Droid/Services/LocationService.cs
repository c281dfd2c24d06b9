/*
 * Runs an Android background service that combines BLE beacon scanning, location updates, activity
 * recognition and geofencing to decide when the shared core location manager should auto-start or
 * stop a trip. OnCreate registers this object as the core's location and geofence service and sets
 * up the BLE adapter and Google API client. Each later start intent reschedules an exact alarm
 * back to this service, runs a short BLE scan, handles any activity or geofence result the intent
 * carries, and checks whether a beacon has gone silent. Beacon entries and exits, vehicle or
 * on-foot activity, and geofence exits become AttemptAutoStart or AttemptStop calls on the core.
 * StartLocationUpdate and StopLocationUpdate switch between one-second fine updates held by a wake
 * lock and foreground notification, and a low-power mode. Most state is static and shared across
 * service objects, and the foreground helpers rely on OnStartCommand having set
 * LocationServiceContext first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Locations;
using Xamarin.Forms;
using LorroLio.Services;
using LorroLio.DataAccess;
using LorroLio;
using ZensaRen;
using Android.Runtime;
using LorroLio.Helpers;
using Android.Bluetooth;
using Android.Gms.Location;

using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Extensions;

using Java.Util;
using Serilog;
using Android.OS;
using Android.Gms.Common.Apis;
using Android.Gms.Common;
using System.Threading.Tasks;
using ZensaRen.Droid.Services;

namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// Android service that also implements both location listener interfaces and the core's
    /// location and geofence interfaces. The alarm, activity-recognition and geofence
    /// PendingIntents all target this service, so every such event arrives through OnStartCommand.
    /// </summary>
    [BroadcastReceiver]
    [IntentFilter(new[] { "com.solterel.ALARM_SERVICE" }, Priority = 1000)]
    [Service]
    public class LocationService : Service, IGeofenceService, Android.Locations.ILocationListener, INorderioLocationManager,
    GoogleApiClient.IConnectionCallbacks,
    GoogleApiClient.IOnConnectionFailedListener,
    Android.Gms.Location.ILocationListener
    {
		// Gates ScheduleNextUpdate. When false, no alarm is set, and the restart-and-scan cycle
		// ends after the current start.
		private static bool ConfigSetting_UseBackgroundBleScan = true;
		// Static, so the plugin adapter and its DeviceDiscovered handler outlive one service
		// object. OnDestroy nulls _bleDevice so that the next OnCreate sets both up again.
		private static IAdapter _adapter;
        private static IBluetoothLE _bleDevice;
        public DateTime LastServerHeartbeat = DateTime.MinValue;

		// Set only by ConfigGpsForUpdates when the GPS provider is enabled. StopLocationUpdate and
		// OnProviderDisabled clear it. While it is true, StartLocationUpdate returns early and
		// StopForeGroundState leaves the notification up.
		public static bool _GpsIsOn = false;
		// Taken from MainLooper in OnCreate, so location callbacks registered with it arrive on
		// the main thread.
		private static Looper mServiceLooper;
        public static NorderioCoreLocation norderioLocMgr;
        private static GoogleApiClient mGoogleApiClient;
        private static LocationRequest FusedLocRequest;

        private IBinder binder;

		// Set by every OnStartCommand. StartForeGroundState, StopForeGroundState and
		// BuildStopTripAction use it as their Context, so they need a start command to have
		// arrived before they run.
		private static LocationService LocationServiceContext;
		// Newest position, written by both location handlers. Scanning uses it to place the first
		// geofence when none is saved.
		private LorroLio.DataAccess.GpsPosition LatestLocation;
		// Fix time of the last position passed to locationObtained. OnLocationChanged drops any
		// fix whose time is not strictly later.
		private static DateTime LastKnownTime = DateTime.MinValue;
		// True while a beacon counts as in range. EnteredRegion sets it, ExitedRegion clears it,
		// and StartLocationUpdate reads it through IsInBeacon.
		private static bool _isInBeacon = false;
		// Latest activity type reported with confidence of at least 60. Starting as Still means
		// ScheduleNextUpdate uses the slower interval until a moving activity is reported.
		private static int _CurrentActivity = DetectedActivity.Still;
        // Time _CurrentActivity last changed type. It starts at MinValue, so the two-minute
        // stillness test in ScheduleNextUpdate already passes on a fresh start.
        private static DateTime _CurrentActivityChangedTime = DateTime.MinValue;

		private bool GpsIsOnOneShot;
		// Moves only when a scan starts successfully, so an aborted or failed scan does not delay
		// the next one.
		private static DateTime LastBleScan = DateTime.MinValue;

        // Last sighting times. MinValue means the beacon is not in range. CheckForExitRegion turns
        // 60 seconds without a sighting into an exit and resets the value to MinValue.
        private static DateTime LastNorderioBeaconDetectTime = DateTime.MinValue;
        private static DateTime LastGenericBeaconDetectTime = DateTime.MinValue;

        // Raised by EnteredRegion for beacons carrying the default Norderio UUID. When a
        // subscriber exists, it decides whether the device is in range through InBeacon, and no
        // trip is started here.
        public event System.EventHandler<IBeaconFoundEventArgs> beaconFound;

		// The empty delegate initializers let these events be raised without a null check.
		// OnCreate subscribes the Handle* methods to them.
		public event EventHandler<Android.Locations.LocationChangedEventArgs> LocationChanged = delegate { };
		public event EventHandler<ProviderDisabledEventArgs> ProviderDisabled = delegate { };
		public event EventHandler<ProviderEnabledEventArgs> ProviderEnabled = delegate { };
		public event EventHandler<Android.Locations.StatusChangedEventArgs> StatusChanged = delegate { };

		// The generic beacon UUID is compared as-is; the Norderio UUID is the template that
		// ReConfigureBeacons rewrites per paired device.
		private Guid NorderioBeaconId = Guid.Parse("AAAA3730-3A9A-11E3-AA6E-0800200C9A66");
		private Guid GenericBeaconId = Guid.Parse("EBEFD083-70A2-47C8-9837-E7B5634DF524");
        // Per-device UUID that OnDeviceDiscovered and EnteredRegion compare against. It stays
        // Guid.Empty until ReConfigureBeacons runs.
        private Guid BeaconUUID = Guid.Empty;

        protected Android.Locations.LocationManager LocMgr = Android.App.Application.Context.GetSystemService("location") as Android.Locations.LocationManager;
		private readonly string logTag = "LocationService";

		// Chooses between the fused request through GoogleApiClient and a LocationManager
		// provider, both in ConfigGpsForUpdates and in StopLocationUpdate.
		private static bool UseFused = false;

        // Motion service that tags each fix with device activity flags. It is started and stopped
        // together with fine GPS updates.
        IDeviceMotionService devMotionMgr = null;

		// Initialises Xamarin.Forms when it is not yet initialised, so that DependencyService can
		// resolve the motion service even when the service is created without the app's UI.
		public LocationService()
		{
			if(!Forms.IsInitialized)
			{
				Forms.Init(Android.App.Application.Context, new Bundle());
			}

			devMotionMgr = DependencyService.Get<LorroLio.Services.IDeviceMotionService>();
		}

		public void CheckPermissions()
		{
			return;
		}

		public event System.EventHandler<LorroLio.Services.ILocationEventArgs> locationObtained;
		// Explicit interface implementation that forwards to the public event, so subscribers
		// through INorderioLocationManager and direct subscribers share one invocation list.
		event System.EventHandler<LorroLio.Services.ILocationEventArgs> LorroLio.Services.INorderioLocationManager.locationObtained
		{
			add
			{
				locationObtained += value;
			}

			remove
			{
				locationObtained -= value;
			}
		}

        // Event data for beaconFound. The raiser fills UUID, major and minor, the subscriber sets
        // InBeacon, and EnteredRegion copies that value into _isInBeacon.
        public class BeaconFoundEventArgs : EventArgs, LorroLio.Services.IBeaconFoundEventArgs
        {
            public Guid BeaconUUID { get; set; }
            public int BeaconMajor { get; set; }
            public int BeaconMinor { get; set; }
            public bool InBeacon { get; set; }
            public bool StopRange { get; set; }
        }

        // Builds the service's shared state. It initialises Forms, sets up BLE once per service
        // life, registers this object with DependencyService, wires the location event handlers,
        // starts the Google API client connecting, and derives the beacon UUID last.
        public override void OnCreate()
		{
			base.OnCreate();

			Context context = Android.App.Application.Context;
			if(!Forms.IsInitialized)
			{
				Forms.Init(context, new Bundle());
			}

			// Location requests in ConfigGpsForUpdates and StopLocationUpdate pass this looper.
			mServiceLooper = MainLooper;
        
			if (_bleDevice == null)
			{
				_bleDevice = CrossBluetoothLE.Current;
				_adapter = CrossBluetoothLE.Current.Adapter;
				// This 10-second default only lasts until Scanning sets 4 seconds before each
				// scan.
				_adapter.ScanTimeout = 10000; // scan time out after 10 seconds
				// The handler is attached once per service: OnDestroy detaches it and clears
				// _bleDevice, so a service created later attaches its own.
				_bleDevice.Adapter.DeviceDiscovered += OnDeviceDiscovered;

			}

            Settings.AndroidServiceStartForeground = false;
			// This service is the core's location manager and geofence service: one object for both,
			// registered before the core is built.
			DependencyService.RegisterSingleton<INorderioLocationManager>(this);
			DependencyService.RegisterSingleton<IGeofenceService>(this);
			LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
            LorroLio.DorvaTia authSvc = LorroLio.DorvaTia.Instance;
			norderioLocMgr = LorroLio.NorderioCoreLocation.Instance;
			// These subscriptions route the raised location events to the Handle* methods below.
			// Running OnCreate again would add a second subscription to each.
			LocationChanged += HandleLocationChanged;
			ProviderDisabled += HandleProviderDisabled;
			ProviderEnabled += HandleProviderEnabled;
			StatusChanged += HandleStatusChanged;
			StartSignificantLocationUpdates();

            try
            {
                // The builder takes this object as context, connection callback and failure
                // listener. Connect is asynchronous: activity updates and the geofence restore
                // happen later in OnConnected.
                mGoogleApiClient = new
                 GoogleApiClient.Builder(this, this, this)
                 .AddApi(ActivityRecognition.API)
                 .AddApi(LocationServices.API)
                 .Build();
                mGoogleApiClient.Connect();
                // Created empty here. ConfigGpsForUpdates and StopLocationUpdate set its priority
                // and intervals before each request.
                FusedLocRequest = new LocationRequest();
            }
            catch(Exception ex)
            {
                // A failure here is only logged. The client may then be null or never connected,
                // which RemoveGeofence, AddGeofence and StartLocationUpdate check for.
                Log.Verbose(ex.Message);
                Log.Verbose(ex.StackTrace);
            }

			// Runs last so that BeaconUUID holds its per-device value before any scan result is
			// compared with it.
			ReConfigureBeacons();
		}

		// With NoCreate, GetBroadcast returns null instead of creating a PendingIntent, so the
		// result only reports whether a matching broadcast PendingIntent already exists.
		private bool IsAlarmSet()
		{
			return PendingIntent.GetBroadcast(Android.App.Application.Context, 0, new Intent("com.solterel.ALARM_SERVICE"), PendingIntentFlags.NoCreate) != null;
		}

		// Sets a single exact alarm that restarts this service. That start leads back through
		// HandleIntent and Scanning to this method, which keeps the cycle going. For example, if
		// the activity has been Still since three minutes ago, 120 seconds have passed and the
		// delay is 60000 ms. A device that changed to Still 30 seconds ago, or is walking, gets
		// 30000 ms.
		private void ScheduleNextUpdate()
		{
			if (IsAlarmSet())
			{
			}

			if (ConfigSetting_UseBackgroundBleScan)
			{
				AlarmManager manager = (AlarmManager)(Android.App.Application.Context.GetSystemService("alarm"));
				// The "message" extra is what HandleIntent logs as an alarm intent. UpdateCurrent
				// makes each call replace the extras of the existing matching PendingIntent rather
				// than create another.
				Intent myIntent = new Intent(Android.App.Application.Context, typeof(LocationService));
				myIntent.PutExtra("message", "Test");
				PendingIntent pendingIntent = PendingIntent.GetService(Android.App.Application.Context, 0, myIntent, PendingIntentFlags.UpdateCurrent);
				long triggerTime = 30000; //Enable scanning every 30 seconds

				if ((_CurrentActivity == DetectedActivity.Unknown || _CurrentActivity == DetectedActivity.Still)
					&& _CurrentActivityChangedTime.AddSeconds(120) < DateTime.UtcNow)
				{
					triggerTime = 60000;  //request user stationary after 2 minutes
				}

				// ElapsedRealtime is the time base that AlarmType.ElapsedRealtimeWakeup expects,
				// and that type wakes the device when the alarm fires.
				long updateWindow = Android.OS.SystemClock.ElapsedRealtime() + triggerTime;
				manager.SetExact(AlarmType.ElapsedRealtimeWakeup, updateWindow, pendingIntent);
			}
		}

		// Runs one scan cycle: it reschedules, raises foreground priority, seeds a geofence,
		// contacts the server, scans BLE for about 4 seconds, then checks for beacon exits. Being
		// async void, everything after the first await continues after the caller has returned.
		public async void Scanning()
		{
                // Scheduling comes first so that every early return below still leaves the next
                // alarm set.
                ScheduleNextUpdate();


            Log.Verbose("LocationService-Start Norderio-BLE Scan");

            // Foreground priority covers the scan. StopForeGroundState drops it again at each exit
            // unless GPS is on.
            StartForeGroundState();

            // Both saved geofence coordinates being zero is treated as "no geofence yet".
            // AddGeofence saves the coordinates, so this runs only until a geofence has been added
            // once.
            if (LatestLocation != null && LorroLio.Helpers.Settings.LastGeofenceLatitude == 0 && LorroLio.Helpers.Settings.LastGeofenceLongitude == 0)
            {
                AddGeofence(LatestLocation);
            }

            //use the service to handle rest calls
            AppStartup.TryServerComms("LocationService-Scanning");

			// Without a paired device there is nothing to scan for, so this returns before
			// CheckForExitRegion.
			if (string.IsNullOrEmpty(LorroLio.Helpers.Settings.PairedExternalDeviceName))
			{
                Log.Verbose("Aborting Scan Due To no Device");
                StopForeGroundState();
				return;
			}

            //glitch in plugin seems to trigger multiple device found events, ignore if within 10 seconds
            if (LastBleScan.AddSeconds(10) > DateTime.UtcNow)
            {
                Log.Verbose("Aborting Scan Due To Recent Scan");
                StopForeGroundState();
                return;
            }

			// When Bluetooth is unavailable or off, no scan runs, but CheckForExitRegion still
			// runs below. A beacon therefore still times out and exits after 60 seconds.
			if (_bleDevice.IsAvailable)
			{
				if (_bleDevice.IsOn)
				{
					Log.Verbose("BLE Bluetooth is On");
                    _bleDevice.Adapter.ScanMode = Plugin.BLE.Abstractions.Contracts.ScanMode.Balanced;

                    Log.Verbose("BLE IS SCANNING");
                    // The scan ends on its own after 4 seconds, well within the 30-second alarm
                    // interval.
                    _bleDevice.Adapter.ScanTimeout = 4000;

                    // Passing true for the last argument lets repeated advertisements from the
                    // same device raise DeviceDiscovered again. Repeated sightings are what keep
                    // the beacon detect times fresh. A scan that fails to start (a permission
                    // missing) is logged, as nothing outside this async void method could catch it.
                    try
                    {
                        // Only devices advertising one of the two service UUIDs are reported. The
                        // await returns when the timeout ends the scan or OnDeviceDiscovered stops
                        // it early.
                        await _adapter.StartScanningForDevicesAsync(new Guid[] { LorroLio.NorderioExternalDeviceManager.AccelServiceId, LorroLio.NorderioExternalDeviceManager.DfuServiceId }, null, true);

                        var notificationService = DependencyService.Get<LorroLio.Services.ILocalNotification>();
                        // The debug notification shows the seconds since the previous successful
                        // scan start, before LastBleScan is updated.
                        notificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "BLE SCAN " + +Math.Round((DateTime.UtcNow - LastBleScan).TotalSeconds));
                        LastBleScan = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "LocationService-BLE Scan failed");
                    }
				}
			}

            // Exit detection runs after the scan, so sightings from this scan have already
            // refreshed the detect times it tests.
            CheckForExitRegion();
            StopForeGroundState();

		}

		// Filters discovered devices down to iBeacons. The generic beacon triggers EnteredRegion
		// only on its first sighting after an exit. The Norderio beacon triggers EnteredRegion on
		// every matching sighting.
		private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
		{
			Log.Verbose("BLE Device Found. DeviceId: " + e.Device.Id + " Name " + e.Device.Name);
            // Null when the device's first manufacturer record is not iBeacon-shaped, in which
            // case only the log line above runs.
            var beacon = TestForIBeacon(e.Device);
            if (beacon != null)
            {
                Log.Verbose("iBeacon Found. DeviceId: " + e.Device.Id + " UUID: " + beacon.UUID + " Major: " + beacon.Major + " Minor: " + beacon.Minor);

                if (LorroLio.Helpers.Settings.EnableGenericiBeaconScan)
                {
                    if (beacon.UUID == GenericBeaconId)
                    {
                        Log.Verbose("BLE Generic Beacon Device Found");
                        // The stop is not awaited. Scanning's await then completes, and later
                        // advertisements in this cycle go unreported.
                        _adapter.StopScanningForDevicesAsync();

                        // MinValue marks "not in range", so only the first sighting after an exit,
                        // or after the service starts, enters the region. Later sightings just
                        // refresh the time.
                        if (LastGenericBeaconDetectTime == DateTime.MinValue)
                            EnteredRegion(beacon);

                        LastGenericBeaconDetectTime = DateTime.UtcNow;
                    }
                }

                // BeaconUUID is set in ReConfigureBeacons, which OnCreate calls; until then it is
                // Guid.Empty and Norderio beacons are ignored.
                if (BeaconUUID != Guid.Empty)
                {
                    if (!string.IsNullOrEmpty(LorroLio.Helpers.Settings.PairedExternalDeviceName))
                    {
                        if (beacon.UUID == BeaconUUID)
                        {
                            Log.Verbose("iBeacon Name matches our target Device");
                            if (_adapter.IsScanning)
                            {
                                try
                                {
                                    _adapter.StopScanningForDevicesAsync();
                                }
                                catch (Exception)
                                {
                                }
                            }

                            EnteredRegion(beacon);

                            // Refreshing this time on each sighting postpones the 60-second exit
                            // in CheckForExitRegion.
                            LastNorderioBeaconDetectTime = DateTime.UtcNow;
                        }
                    }
                }
            }
		}

        // Turns silence into region exits. For example, if a beacon was last seen at t=0 and a
        // scan at t=65 s finds nothing, 60 seconds have elapsed, ExitedRegion runs, and the time
        // resets to MinValue. With the 30-second alarm that takes about two empty scans, with the
        // 60-second alarm about one.
        private void CheckForExitRegion()
        {
            if (LastGenericBeaconDetectTime != DateTime.MinValue)
            {
                if (LastGenericBeaconDetectTime.AddSeconds(60) < DateTime.UtcNow)
                {
                    ExitedRegion(GenericBeaconId);
                    LastGenericBeaconDetectTime = DateTime.MinValue;
                }
            }

            if (LastNorderioBeaconDetectTime != DateTime.MinValue)
            {
                if (LastNorderioBeaconDetectTime.AddSeconds(60) < DateTime.UtcNow)
                {
                    // The Norderio exit is always reported with the default NorderioBeaconId, even
                    // when sightings matched the per-device BeaconUUID, because ExitedRegion
                    // compares against NorderioBeaconId.
                    ExitedRegion(NorderioBeaconId);
                    LastNorderioBeaconDetectTime = DateTime.MinValue;
                }
            }
        }

        // Parses a BLE device's manufacturer data as an iBeacon and returns its UUID, major and
        // minor, or null when the layout does not match.
        private IBeacon TestForIBeacon(IDevice device)
        {
            var cbAdvertData = device.AdvertisementRecords.Where(x => x.Type == Plugin.BLE.Abstractions.AdvertisementRecordType.ManufacturerSpecificData).FirstOrDefault();

            // 25 bytes is the shortest record that reaches the last byte read below. After the two
            // skipped bytes, 23 remain, and index 22 is read as TX power.
            if (cbAdvertData == null || cbAdvertData.Data == null || cbAdvertData.Data.Length < 25) return null;

            // The first two bytes of BLE manufacturer-specific data are the company identifier.
            // Dropping them puts the iBeacon type byte at index 0.
            byte[] data = cbAdvertData.Data.Skip(2).ToArray();

            byte type = data[0];
            byte restOfLength = data[1];

            // The remaining length of 0x15 is 21 bytes: a 16-byte UUID, 2-byte major, 2-byte minor
            // and 1 TX power byte.
            if (type != 0x02 || restOfLength != 0x15)
                return null; //this is not an iBeacon

            //UUID            
            byte[] uuidB = new byte[16];
            // The beacon sends its UUID in big-endian order. Guid(byte[]) reads its first 4-byte
            // and two 2-byte groups as little-endian, so reversing those groups makes the Guid
            // print in the advertised order.
            if (BitConverter.IsLittleEndian)
            {
                Array.ConstrainedCopy(data, 2, uuidB, 0, 16);
                Array.Reverse(uuidB, 0, 4);
                Array.Reverse(uuidB, 4, 2);
                Array.Reverse(uuidB, 6, 2);
            }
            var uuid = new Guid(uuidB);

            //MAJOR
            var majorB = new byte[2];
            // Major and minor are big-endian on the air. For example, bytes 0x04 0xD2 are reversed
            // so that ToUInt16 reads them as 1234.
            Array.ConstrainedCopy(data, 18, majorB, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(majorB);
            var major = BitConverter.ToUInt16(majorB, 0);

            //MINOR
            var minorB = new byte[2];
            Array.ConstrainedCopy(data, 20, minorB, 0, 2);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(minorB);
            var minor = BitConverter.ToUInt16(minorB, 0);

            //TX POWER
            sbyte txPower = (sbyte)data[22];

            return new IBeacon()
            {
                UUID = uuid,
                Major = major,
                Minor = minor,
            };
        }

        // Converts a platform location into the core's GpsPosition, stores it as LatestLocation,
        // and hands it to the core location manager. Unlike OnLocationChanged, it applies no
        // ordering check.
        public void HandleLocationChanged(object sender, Android.Locations.LocationChangedEventArgs e)
		{
			Log.Verbose("LocationService: HandleLocationChanged");
			Android.Locations.Location location = e.Location;
			LocationEventArgs norderioLoc = new LocationEventArgs();
			norderioLoc.position = new LorroLio.DataAccess.GpsPosition();
			DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			DateTime dt = _unixEpoch.AddMilliseconds(location.Time);

			Log.Verbose("Location Timestamp offset: " + (dt - DateTime.UtcNow).TotalMilliseconds);

			bool onPhone = false;

            // Stamps the time of receipt rather than the fix time, whose offset from now is only
            // logged.
            norderioLoc.position.Timestamp = DateTime.UtcNow.Ticks;
			norderioLoc.position.Altitude = location.Altitude;
			norderioLoc.position.Longitude = location.Longitude;
			norderioLoc.position.Latitude = location.Latitude;
			norderioLoc.position.Heading = location.Bearing;
			// Location.Speed is in metres per second, and multiplying by 3.6 gives km/h. For
			// example, 10 m/s becomes 36 kph.
			norderioLoc.position.SpeedKph = location.Speed * 3.6;
			norderioLoc.position.AccuracyMeters = location.Accuracy;
			LatestLocation = norderioLoc.position;

			norderioLocMgr.HandleLocationChanged(this, norderioLoc);
		}

		public void HandleProviderDisabled(object sender, ProviderDisabledEventArgs e)
		{
			Log.Verbose("Location provider disabled event raised");
		}

		public void HandleProviderEnabled(object sender, ProviderEnabledEventArgs e)
		{
			Log.Verbose("Location provider enabled event raised");
		}

		// While a trip is in progress, any provider status change restarts updates with the Manual
		// reason, which StartLocationUpdate never blocks. Updates already on make it return early.
		public void HandleStatusChanged(object sender, Android.Locations.StatusChangedEventArgs e)
		{
			Log.Verbose("Location status changed, event raised");

            LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
            if (coreLocMgr.InTrip)
                StartLocationUpdate(AutoStartReason.Manual);
        }

		// Entry point for every start: the alarm, activity recognition, geofence transitions and
		// the Stop Trip action. Sticky asks Android to recreate the service after it is killed.
		// Such a restart can deliver a null intent, which is skipped.
		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			LocationServiceContext = this;
			Log.Verbose("LocationService OnStartCommand");
            if (intent != null)
            {
                try
                {
                    // Exceptions from HandleIntent are logged here, so one bad intent does not
                    // crash the service.
                    HandleIntent(intent);
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "LocationService HandleIntent");
                }
            }
			return StartCommandResult.Sticky;
		}
	
        // Dispatches one start intent. A STOPTRIP action stops the trip and does nothing else. Any
        // other intent triggers a scan and is then checked for an activity result and for a
        // geofence transition, because all of these arrive as the same kind of intent.
        protected void HandleIntent(Intent intent)
        {
            if (intent == null)
                return;

            if (intent.Action != null && intent.Action.Equals("STOPTRIP"))
            {
                Log.Verbose("OnStartCommand: The service is stopping.");
                LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
                coreLocMgr.ManualStopTrip();
                return;
            }
            else
            {
                Log.Verbose("Location Service Intent: " + intent.Type);

                if (!string.IsNullOrEmpty(intent.GetStringExtra("message")))
                {
                    Log.Verbose("Alarm Intent Received");
                }

                // Only the part of Scanning before its first await runs inside this call and
                // inside OnStartCommand's try. The rest finishes later.
                Scanning();

                //handle google location activity results
                if (ActivityRecognitionResult.HasResult(intent))
                {
                    ActivityRecognitionResult result = ActivityRecognitionResult.ExtractResult(intent);

                    // This return also skips the geofence handling below for this intent.
                    if (result.MostProbableActivity.Confidence < 60)
                        return;

					// The change time moves only when the type changes. Repeated reports of the
					// same activity keep the original time, which ScheduleNextUpdate's two-minute
					// test relies on.
					if (_CurrentActivity != result.MostProbableActivity.Type)
                    {

                        _CurrentActivityChangedTime = DateTime.UtcNow;
                        Log.Debug("Activity Type: " + result.MostProbableActivity + " Confidence: " + result.GetActivityConfidence(result.MostProbableActivity.Type));
                    }
                    _CurrentActivity = result.MostProbableActivity.Type;

                    // Vehicle activity asks the core to auto-start a trip. On-foot, walking or
                    // running activity below asks it to stop one.
                    if (result.MostProbableActivity.Type == DetectedActivity.InVehicle)
                    {
                        LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
                        coreLocMgr.AttemptAutoStart(AutoStartReason.VehicleActivityDetected);

                    }
                    if (result.MostProbableActivity.Type == DetectedActivity.OnFoot || result.MostProbableActivity.Type == DetectedActivity.Walking || result.MostProbableActivity.Type == DetectedActivity.Running)
                    {
                        LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
                        coreLocMgr.AttemptStop(AutoStopReason.StepCounterTrigger);
                    }
                }

                //handle geofence transition
                GeofencingEvent geofencingEvent = GeofencingEvent.FromIntent(intent);
                if (geofencingEvent.HasError)
                {
                    return;
                }

                int geofenceTransition = geofencingEvent.GeofenceTransition;
                // Enter transitions pass this test but are not acted on. Only an exit from the
                // geofence around the last position leads to an auto-start.
                if (geofenceTransition == Android.Gms.Location.Geofence.GeofenceTransitionEnter || geofenceTransition == Android.Gms.Location.Geofence.GeofenceTransitionExit)
                {
                    IList<IGeofence> triggeringGeofences = geofencingEvent.TriggeringGeofences;
                    if (geofenceTransition == Android.Gms.Location.Geofence.GeofenceTransitionExit)
                    {
                        NorderioCoreLocation coreLocMgr = NorderioCoreLocation.Instance;
                        // The debug notification is raised only when Forms is initialised, because
                        // the notification service is resolved through DependencyService.
                        if (Xamarin.Forms.Forms.IsInitialized)
                        {
                            var notificationService = DependencyService.Get<LorroLio.Services.ILocalNotification>();
                            notificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "Exit Geofence");
                        }

                        if (LorroLio.Helpers.Settings.EnableGeofence)
                        {
                            coreLocMgr.AttemptAutoStart(AutoStartReason.GeoFenceExit);
                        }
                    }
                }

            }
        }


		// Creates a new binder wrapping this service on each bind call and keeps only the latest
		// in the binder field.
		public override IBinder OnBind(Intent intent)
		{
			Log.Verbose("Client now bound to service");

			// Return the communication channel to the service.
			binder = new LocationServiceBinder(this);
			return binder;
		}

		// Stops LocationManager updates, detaches the BLE handler and disconnects the Google
		// client. Nulling _bleDevice makes the next OnCreate attach a fresh handler.
		public override void OnDestroy()
		{
			base.OnDestroy();
			Log.Verbose("Service has been terminated");
			LocMgr.RemoveUpdates(this);
			_bleDevice.Adapter.DeviceDiscovered -= OnDeviceDiscovered;
			_bleDevice = null;
			mGoogleApiClient?.Disconnect();

		}

		// LocationManager and fused callback. It builds a GpsPosition with motion flags and call
		// state, and raises locationObtained only for fixes newer than the last one forwarded. Any
		// exception, including one from a subscriber, is reported rather than rethrown.
		public void OnLocationChanged(Android.Locations.Location location)
		{
			try
			{
				Log.Verbose("NorderioLocationService: OnLocationChanged from " + location.Provider + " Timestamp " + location.Time + " Lat " + location.Latitude + " Lon " + location.Longitude + " Speed " + location.Speed * 3.6);
				LocationEventArgs norderioLoc = new LocationEventArgs();
				LorroLio.DataAccess.GpsPosition position = new LorroLio.DataAccess.GpsPosition();
				DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				DateTime dt = _unixEpoch.AddMilliseconds(location.Time);

				// This fix-time stamp is overwritten below with the receipt time. The fix time
				// survives only in dt, which drives the ordering check.
				position.Timestamp = dt.Ticks;
				position.Altitude = location.Altitude;
				position.Longitude = location.Longitude;
				position.Latitude = location.Latitude;
				position.Heading = location.Bearing;
				position.SpeedKph = location.Speed * 3.6;
				position.AccuracyMeters = location.Accuracy;

				bool onPhone = false;

                position.Timestamp = DateTime.UtcNow.Ticks;

				if (devMotionMgr != null)
				{
					position.DeviceActivityFlags = devMotionMgr.GetCurrentDeviceMotion();
				}

				// When no motion service is available, the flags keep their default, so IsOnPhone
				// is true only if that default carries CallActive.
				position.IsOnPhone = position.DeviceActivityFlags.HasFlag(DeviceMotionFlags.CallActive);


					norderioLoc.position = position;

				Log.Verbose("LocationService: OnLocationChanged Check Last Known Position dt:" + dt + " LastKnownTime " + LastKnownTime);
				// A fix is forwarded only if its fix time is later than the last one. For example,
				// a fix timed 5 seconds earlier than the last forwarded fix, arriving late, is
				// dropped. LastKnownTime is static, so this ordering holds across service
				// instances.
				if (dt > LastKnownTime)
				{
                    LastKnownTime = dt;
                    LatestLocation = position;
					locationObtained(this, norderioLoc);
				}
			}
			catch(Exception ex)
			{
                var loggingService = new LoggingService();
                if (loggingService != null)
                    loggingService.ReportException(ex, "LocationService");
			}
		}

        public void StartSignificantLocationUpdates()
        {
        }

        public static Android.OS.PowerManager.WakeLock _mWakeLock { get; set; }
        public static Notification _notification { get; set; }


        // Builds the notification's Stop Trip button. Its PendingIntent carries the STOPTRIP
        // action, which gives it a different identity from the service's other PendingIntents.
        // When tapped, HandleIntent calls ManualStopTrip.
        private Notification.Action BuildStopTripAction()
        {
            Intent stopTripIntent = new Intent(LocationServiceContext, typeof(LocationService));
            stopTripIntent.SetAction("STOPTRIP");
            PendingIntent servicePendingIntent = PendingIntent.GetService(LocationServiceContext, 0, stopTripIntent, 0);

            Notification.Action.Builder builder = new Notification.Action.Builder(Android.Resource.Drawable.IcMediaPause, "Stop Trip", servicePendingIntent);
            return builder.Build();
        }

        // Gates GPS start. Any reason other than a manual start or the core's own trip start
        // (None) can be blocked by the beacon
        // requirement or the vehicle-activity requirement. ForceStartOnBeacon then clears that
        // block for beacon or bubble reasons, or while a beacon is in range. The checks must stay
        // in this order because later ones override earlier ones.
        public void StartLocationUpdate(AutoStartReason startReason)
        {
            Log.Debug("StartLocationUpdate");
            try
            {
                // When either a tracker or an OBD device is paired, Bluetooth is switched on
                // first, so a later device connection can work. Failures are reported and do not
                // stop the GPS start.
                if (LorroLio.Helpers.Settings.PairedExternalDeviceName != "" || LorroLio.Helpers.Settings.PairedExternalObdDeviceName != "")
                {
                    try
                    {
                        //ensure bluetooth on for eventual obd
                        var btManager = (BluetoothManager)Android.App.Application.Context.GetSystemService(Android.App.Application.BluetoothService);
                        if (btManager != null)
                        {
                            if (btManager.Adapter.State == Android.Bluetooth.State.Off)
                            {
                                btManager.Adapter.Enable();
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        var loggingService = new LoggingService();
                        if (loggingService != null)
                            loggingService.ReportException(ex, "ToggleBluetooth");
                    }
                }
                
                Log.Verbose("StartLocationUpdate Called With Reason: " + startReason);

                // Fine updates already running make repeated start requests harmless.
                if (GpsIsOn)
                {
                    Log.Verbose("StartLocationUpdate GpsIsOn");
                    return;
                }

                bool abortAutoStart = false;

                //check for app wide settings that block auto start
                if (LorroLio.Helpers.Settings.RequireBeaconForGpsStart && !_isInBeacon)
                {
                    Log.Verbose("StartLocationUpdate ForceStartOnBeacon RequireBeaconForGpsStart: true");
                    abortAutoStart = true;
                }

				// The vehicle-activity requirement is applied only while the Google client is
				// connected. Without a connection, _CurrentActivity is not checked at all.
				if (mGoogleApiClient != null)
				{
					if (mGoogleApiClient.IsConnected)
					{
						if (LorroLio.Helpers.Settings.RequireVehicleActivityForGpsStart && _CurrentActivity != DetectedActivity.InVehicle)
						{
							Log.Verbose("StartLocationUpdate ForceStartOnBeacon RequireVehicleActivityForGpsStart: true");
							abortAutoStart = true;
						}
					}
				}

                //check for start trip specific overrides
                if (LorroLio.Helpers.Settings.ForceStartOnBeacon && (startReason == AutoStartReason.NorderioBeaconDetected || startReason == AutoStartReason.GenericBeaconDetected))
                {
                    Log.Verbose("StartLocationUpdate ForceStartOnBeacon-StartType AbortAutoStart: false");
                    abortAutoStart = false;
                }

                if (LorroLio.Helpers.Settings.ForceStartOnBeacon && this.IsInBeacon)
                {
                    Log.Verbose("StartLocationUpdate ForceStartOnBeacon-IsInBeacon AbortAutoStart: false");
                    abortAutoStart = false;
                }

				// For example, with RequireBeaconForGpsStart on, no beacon in range,
				// ForceStartOnBeacon off and reason VehicleActivityDetected, abortAutoStart stays
				// true and GPS stays off. The same settings with reason Manual fall through and
				// start GPS.
				if (startReason != AutoStartReason.Manual && startReason != AutoStartReason.None && abortAutoStart)
                {
                    Log.Verbose("StartLocationUpdate AbortAutostart is set - GPS remains off");
                    return; 
                }

                Log.Verbose("StartLocationUpdate Enabling GPS Starting");
                ConfigGpsForUpdates();
            }
            catch(Exception ex)
            {
                Log.Verbose("StartLocationUpdate EXCEPTION: " + ex.Message);
                var loggingService = new LoggingService();
                loggingService.ReportException(ex);
            }
        }

        // Switches to high-rate updates. It raises foreground priority, requests one-second
        // updates, starts motion updates, holds a partial wake lock and posts a debug
        // notification. _GpsIsOn becomes true only when the GPS provider is enabled.
        private void ConfigGpsForUpdates()
        {
            StartForeGroundState();

            string locationProvider = "None";
            if (UseFused)
            {
                locationProvider = "fused";
                FusedLocRequest.SetPriority(100);
                FusedLocRequest.SetSmallestDisplacement(0); //Dont combine updates smaller than these values
                FusedLocRequest.SetFastestInterval(1000);
                FusedLocRequest.SetInterval(1000);
                FusedLocRequest.SetMaxWaitTime(0); //Dont hang onto updates flush all updates asap
                Log.Verbose("FusedLocationRequest Request priority set to status code {0}, interval set to {1} ms",
                                                    FusedLocRequest.Priority.ToString(),
                                                    FusedLocRequest.Interval.ToString());
                // Fused updates are delivered on the service looper to this object's Gms
                // ILocationListener implementation.
                LocationServices.FusedLocationApi.RequestLocationUpdates(mGoogleApiClient, FusedLocRequest, this, mServiceLooper);
            }
            else
            {
                // Existing LocationManager updates are removed first so that the request below
                // replaces the low-power one set by StopLocationUpdate instead of adding to it.
                LocMgr.RemoveUpdates(this);
                Android.Locations.Criteria locCriteria = new Android.Locations.Criteria();
                locCriteria.Accuracy = Android.Locations.Accuracy.Fine;
                locCriteria.PowerRequirement = Power.High;

                locationProvider = LocMgr.GetBestProvider(locCriteria, true);
                Log.Verbose(string.Format("You are about to get location updates via {0}", locationProvider));
            }

			// A disabled GPS provider raises an always-shown notification and sends a UDP
			// breadcrumb with the chosen provider. _GpsIsOn stays false, so the next start request
			// runs this method again.
			if (!LocMgr.IsProviderEnabled (LocationManager.GpsProvider)) {
				var notificationService = DependencyService.Get<LorroLio.Services.ILocalNotification> ();
				notificationService.RaiseLocalNotification (LorroLio.Services.NotificationClass.Always, "Norderio Tracker", "Location Services disabled, please enable location services on your phone.");
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("LocationAuthorizationStatus", "GpsProviderDisabled");
                dictionary.Add("LocationBestProvider", locationProvider);
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.BreadCrumbLocalNotification, dictionary);
			} else {
				_GpsIsOn = true;
			}


            // One update every 1000 ms with no minimum distance, delivered to OnLocationChanged on
            // the service looper.
            LocMgr.RequestLocationUpdates(locationProvider, 1000, 0, this, mServiceLooper);
            devMotionMgr.StartDeviceMotionUpdates();
            

            Log.Verbose("StartLocationUpdate AquireWakelock");
            // The wake lock is created once and reused. It is acquired only when not held, because
            // this runs again for each start while GPS is off (its provider disabled), and
            // StopLocationUpdate releases it once.
            if (_mWakeLock == null)
            {
                var pm = (Android.OS.PowerManager)Android.App.Application.Context.GetSystemService(Context.PowerService);
                // A partial wake lock keeps the CPU running while the screen is off, so fixes keep
                // arriving during a trip.
                _mWakeLock = pm.NewWakeLock(Android.OS.WakeLockFlags.Partial, "NorderioWakeLockTag");
            }
            if (!_mWakeLock.IsHeld)
                _mWakeLock.Acquire();

            Log.Verbose("StartLocationUpdate Enabling GPS OnMainThread Start");
            Log.Verbose("StartLocationUpdate Enabling GPS OnMainThread Complete");

			var gpsNotificationService = DependencyService.Get<LorroLio.Services.ILocalNotification>();
			gpsNotificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "Gps Enabled, Provider: " + locationProvider);
            Log.Verbose("StartLocationUpdate Enabling GPS OnMainThread LocalNotificationComplete");
		}

        // On Android 8.0 and later, this promotes the service to the foreground with the
        // "Recording Trip" notification. The notification is built once, cached in the static
        // field, and reused by every later call.
        private void StartForeGroundState()
        {

            Log.Verbose("Android SDK Version: " + Android.OS.Build.VERSION.SdkInt);
            //start foreground so priority raised
            if (Android.OS.Build.VERSION.SdkInt > Android.OS.BuildVersionCodes.NMr1)
            {
                if (_notification == null)
                {
                    // Tapping the notification opens MainActivity. The Stop Trip action comes from
                    // BuildStopTripAction.
                    var pendingIntent = PendingIntent.GetActivity(Android.App.Application.Context, 0, new Intent(Android.App.Application.Context, typeof(MainActivity)), PendingIntentFlags.UpdateCurrent);
                    _notification = new Notification.Builder(LocationServiceContext)
                             .SetContentTitle(LorroLio.Helpers.Settings.AppName)
                             .SetContentText("Recording Trip")
                             .SetContentIntent(pendingIntent)
                             .SetSmallIcon(LorroLio.Helpers.Settings.AppIconSmall)
                             .SetOngoing(true)
                             .AddAction(BuildStopTripAction())
                             .Build();

                }
                Log.Verbose("Calling StartForeground");
                LocationServiceContext.StartForeground(2337, _notification);
            }
        }

        // Leaves the foreground only while fine GPS is off, so the trip notification stays up for
        // the whole trip even though each scan also calls this.
        private void StopForeGroundState()
        {
            if (GpsIsOn)
                return;

            //turn off foreground so to not nag too much
            if (Android.OS.Build.VERSION.SdkInt > Android.OS.BuildVersionCodes.NMr1)
            {
                Log.Verbose("Calling StopForeground");
                LocationServiceContext.StopForeground(true);
            }
        }

        // Ends high-rate tracking but keeps a low-power location request running. It also clears
        // the GPS flag, releases the wake lock, drops foreground priority and stops motion
        // updates.
        public void StopLocationUpdate()
		{
			Log.Verbose("Calling StopLocationUpdate");
			// Cleared first because StopForeGroundState returns early while GpsIsOn is true.
			_GpsIsOn = false;
            
            try
			{
                
                if (_mWakeLock != null)
                {
                    _mWakeLock.Release();
                }

                StopForeGroundState();
			}
			catch(Exception ex)
			{
			}
			try
			{
				{
                    // The fused low-power request asks for an update every 10 minutes, no faster
                    // than every 2 minutes, and only after 300 m of movement.
                    if (UseFused)
                    {
                        Log.Verbose("StopLocationUpdate-Fused");
                        FusedLocRequest.SetPriority(105);
                        FusedLocRequest.SetSmallestDisplacement(300); //Dont combine updates smaller than these values
                        FusedLocRequest.SetFastestInterval(2 * 60 * 1000);
                        FusedLocRequest.SetInterval(10 * 60 * 1000);
                        Log.Verbose("FusedLocationRequest Request priority set to status code {0}, interval set to {1} ms",
                                                            FusedLocRequest.Priority.ToString(),
                                                            FusedLocRequest.Interval.ToString());
                        LocationServices.FusedLocationApi.RequestLocationUpdates(mGoogleApiClient, FusedLocRequest, this, mServiceLooper);
                    }
                    else
                    {
                        Log.Verbose("StopLocationUpdate-Legacy");
                        // Removing the fine updates first makes the coarse request below the only
                        // one left.
                        LocMgr.RemoveUpdates(this);
                        Android.Locations.Criteria locCriteria = new Android.Locations.Criteria();
                        locCriteria.Accuracy = Android.Locations.Accuracy.Coarse;
                        locCriteria.PowerRequirement = Power.Low;

                        String locationProvider = LocMgr.GetBestProvider(locCriteria, false);
                        Log.Verbose(string.Format("You are about to get location updates via {0}", locationProvider));

                        // 20 * 60 * 1000 is 1,200,000 ms, so the provider waits at least 20
                        // minutes and 300 m between updates. These fixes still reach
                        // OnLocationChanged and locationObtained.
                        LocMgr.RequestLocationUpdates(locationProvider, 20 * 60 * 1000, 300, this, mServiceLooper);
                        Log.Verbose(string.Format("Set location updates to {0}", locationProvider));
                    }
				}


				var notificationService = DependencyService.Get<LorroLio.Services.ILocalNotification>();
				notificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "Gps Disabled");

                devMotionMgr.StopDeviceMotionUpdates();
            }
            catch (System.Exception ex)
			{
                var loggingService = new LoggingService();
				loggingService.ReportException(ex);
			}
		}

		// Clearing the flag makes the next StartLocationUpdate reconfigure updates instead of
		// returning early.
		public void OnProviderDisabled(string provider)
		{
			Log.Verbose("OnProviderDisabled");
			ProviderDisabled(this, new ProviderDisabledEventArgs(provider));
			_GpsIsOn = false;

		}

		// Re-enabling a provider during a trip restarts fine updates with the Manual reason, which
		// bypasses the beacon and vehicle-activity checks.
		public void OnProviderEnabled(string provider)
		{
			Log.Verbose("OnProviderEnabled");
			ProviderEnabled(this, new ProviderEnabledEventArgs(provider));

            LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
            if (coreLocMgr.InTrip)
                StartLocationUpdate(AutoStartReason.Manual);
        }

		public void OnStatusChanged(string provider, Availability status, Bundle extras)
		{
			StatusChanged(this, new Android.Locations.StatusChangedEventArgs(provider, status, extras));
		}

        public bool GpsIsOn
        {
            get
            {
                return _GpsIsOn;
            }
        }
        
        public bool IsInBeacon
        {
            get
            {
                return _isInBeacon;
            }
        }

        // Derives the Norderio beacon UUID for the paired device. A numeric name such as "Norderio_1234"
        // parses to 1234, which is 0x000004D2. Its 8 hex digits replace the last 8 digits of
        // NorderioBeaconId. Names of 12 characters or more, or names that do not parse, keep the
        // default UUID.
        public void ReConfigureBeacons()
		{
			try
			{
                // The default is set first, so an empty name, a name of 12 or more characters, or
                // a failed parse all leave the default UUID.
                BeaconUUID = NorderioBeaconId;

					if (LorroLio.Helpers.Settings.PairedExternalDeviceName != "" && LorroLio.Helpers.Settings.PairedExternalDeviceName.Length < 12)
					{
                    //use name based region monitor
                    Log.Verbose("Device full name " + LorroLio.Helpers.Settings.PairedExternalDeviceName);
						//remove prefix
                        var devNameNoPrefix = LorroLio.Helpers.Settings.PairedExternalDeviceName.Replace("Norderio_", "");

						Log.Verbose("Device part name " + devNameNoPrefix);
						int iDevID = 0;
						if(int.TryParse(devNameNoPrefix, out iDevID))
						{
							string hex = "";
							hex += ((iDevID & 0xFF000000) >> 24).ToString("X2");
							hex += ((iDevID & 0x00FF0000) >> 16).ToString("X2");
							hex += ((iDevID & 0x0000FF00) >> 8).ToString("X2");
							hex += ((iDevID & 0x000000FF) >> 0).ToString("X2");

							// Guid.ToString yields lowercase hex, so it is uppercased before the
							// case-sensitive Replace can find the uppercase pattern.
							BeaconUUID = Guid.Parse(NorderioBeaconId.ToString().ToUpper().Replace("200C9A66", hex));
							Log.Verbose("Device Name as Hex is: " + hex);
						}
                        else
                        {
                            BeaconUUID = NorderioBeaconId;
                        }
					}

                    Log.Verbose("Default iBeacon UUID             "+ NorderioBeaconId);
                    Log.Verbose("Monitoring for iBeacon with UUID " + BeaconUUID);
                    Log.Verbose("Enabling beacon Region Monitoring");

                    if (LorroLio.Helpers.Settings.EnableiBeaconScan)
                    {
                        Log.Verbose("Starting Norderio Region Monitoring");
                        Log.Verbose("Completed Norderio Region Monitoring");
                    }

                    if (LorroLio.Helpers.Settings.EnableGenericiBeaconScan)
                    {
                        Log.Verbose("Starting Generic Region Monitoring");
                        Log.Verbose("Completed Generic Region Monitoring");
                    }
			}
			catch (Exception ex)
			{
				Log.Verbose("Failed to reconfigure beacons: " + ex.Message);
			}

		}

		// Reports a beacon exit. Only the default Norderio and generic UUIDs are recognised, and
		// each clears _isInBeacon and asks the core to stop with the matching reason.
		private void ExitedRegion(Guid d)
		{
			Log.Verbose("ExitedRegion GUID: " + d);

            LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
            if (d == NorderioBeaconId)
            {
				_isInBeacon = false;
                coreLocMgr.AttemptStop(AutoStopReason.NorderioBeaconDetected);
			}

			if (d == GenericBeaconId)
			{
				_isInBeacon = false;
				coreLocMgr.AttemptStop(AutoStopReason.GenericBeaconDetected);
			}
		}

		// Handles a beacon sighting. A per-device UUID starts a trip immediately. The default Norderio
		// UUID is matched on major and minor from the paired name, or the match is left to a
		// beaconFound subscriber. The generic UUID starts a trip with the BubblePopped reason.
		private void EnteredRegion(IBeacon d)
		{
            Log.Verbose("EnteredRegion UUID: " + d.UUID + " Major: " + d.Major + " Minor: " + d.Minor);

			var notificationService = DependencyService.Get<LorroLio.Services.ILocalNotification>();
            notificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "Just ENTERED " + d.UUID + " Major " + d.Major + " Minor " + d.Minor);

            var uuid = d.UUID;

			// A per-device BeaconUUID differs from the default. Only the parsed numeric name
			// produced it, so the UUID alone is enough to start a trip.
			if (d.UUID == BeaconUUID)
            {
                if (BeaconUUID != NorderioBeaconId)
                {
                    Log.Verbose("Beacon UUID Does not match NorderioBeaconId, must be generic");

                    _isInBeacon = true;

                    LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
                    coreLocMgr.AttemptAutoStart(AutoStartReason.NorderioBeaconDetected);
                    return;
                }

                Log.Verbose("Beacon UUID does match NorderioBeaconId, comparing Major Minor");
				//compare major minor with bits[1] bits[2]
				var bits = LorroLio.Helpers.Settings.PairedExternalDeviceName.Split('_');
                // A name with one underscore (one too long for its own UUID, such as "Norderio_123")
                // holds no major and minor, so it matches no beacon on them.
                var hasMajorMinor = bits.Length > 2;
                if (!hasMajorMinor)
                    bits = new[] { bits[0], "0", "0" };

                Log.Verbose("Beacon bits[1]: " + bits[1] + " bits[2]: " + bits[2]);

                // Shifting a uint left then right by 16 keeps only its low 16 bits, so
                // Convert.ToUInt16 cannot overflow. For example, 70000 becomes 70000 - 65536 =
                // 4464.
                uint shiftTest = UInt32.Parse(bits[1]);
	            Log.Verbose("Beacon Shift bits[1]: " + shiftTest);
                shiftTest <<= 16;
                shiftTest >>= 16;
                Log.Verbose("Beacon Shift Post bits[1]: " + shiftTest);

				var TargetMajor = Convert.ToUInt16(shiftTest);

                shiftTest = UInt32.Parse(bits[2]);
                Log.Verbose("Beacon Shift bits[2]: " + shiftTest);
                shiftTest <<= 16;
                shiftTest >>= 16;
                Log.Verbose("Beacon Shift Post bits[2]: " + shiftTest);
                var TargetMinor = Convert.ToUInt16(shiftTest);

                Log.Verbose("Target Major: " + TargetMajor + " Minor: " + TargetMinor);

                // With a subscriber present, the targets above are only logged. The subscriber's
                // InBeacon answer becomes _isInBeacon, and no trip is started here.
                if (beaconFound != null)
                {
                    BeaconFoundEventArgs args = new BeaconFoundEventArgs();
                    args.BeaconUUID = d.UUID;
                    args.BeaconMajor = d.Major;
                    args.BeaconMinor = d.Minor;
                    beaconFound(this, args);

                    _isInBeacon = args.InBeacon;
                }
                else
                {
                    // Without major and minor in the name, the placeholder zeros never count as a
                    // match, so a beacon with major 0 and minor 0 does not start a trip.
                    if (hasMajorMinor && TargetMajor == d.Major && TargetMinor == d.Minor)
                    {
                        notificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "Beacon Matched, starting trip");


                        _isInBeacon = true;

                        LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
                        coreLocMgr.AttemptAutoStart(AutoStartReason.NorderioBeaconDetected);
                        //send signal to start trip
                    }
                }
            }

			// The generic beacon needs no further matching. Its sighting marks the device as in
			// range and auto-starts with the generic reason.
			if (d.UUID == GenericBeaconId)
			{
				_isInBeacon = true;

				LorroLio.NorderioCoreLocation coreLocMgr = LorroLio.NorderioCoreLocation.Instance;
				coreLocMgr.AttemptAutoStart(AutoStartReason.GenericBeaconDetected);
			}
		}


        // Runs once the Google client connects. It requests activity updates to this service every
        // 60000 ms and re-creates the saved geofence, removing the old one first so it is replaced
        // rather than duplicated.
        public void OnConnected(Bundle p0)
        {
            try
            {
                if (mGoogleApiClient != null && mGoogleApiClient.IsConnected)
                {
                    Intent i = new Intent(Android.App.Application.Context, typeof(LocationService));
                    PendingIntent actReg = PendingIntent.GetService(Android.App.Application.Context, 0, i, PendingIntentFlags.UpdateCurrent);
                    PendingResult acResult = ActivityRecognition.ActivityRecognitionApi.RequestActivityUpdates(mGoogleApiClient, 60000, actReg);

                    //enable last known geofence
                    if (LorroLio.Helpers.Settings.LastGeofenceLatitude != 0 && LorroLio.Helpers.Settings.LastGeofenceLongitude != 0)
                    {
                        RemoveGeofence();
                        LorroLio.DataAccess.GpsPosition pos = new LorroLio.DataAccess.GpsPosition()
                        {
                            Latitude = LorroLio.Helpers.Settings.LastGeofenceLatitude,
                            Longitude = LorroLio.Helpers.Settings.LastGeofenceLongitude
                        };

                        AddGeofence(pos);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LocationService OnConnected");
            }
        }

		public void OnConnectionSuspended(int reason)
		{
			Android.Util.Log.Error("NORDERIO", "GMSonnection suspended " + reason);
		}

		public void OnConnectionFailed(Android.Gms.Common.ConnectionResult result)
		{
            Android.Util.Log.Error("NORDERIO", "GMSonnection failed " + result.ErrorCode);
		}

		// Removes every geofence registered with this service's PendingIntent. It returns true
		// once the request is submitted, without waiting for the result. The saved coordinates are
		// left unchanged, so OnConnected can restore them later.
		public bool RemoveGeofence()
        {
            Android.Util.Log.Error("NORDERIO", "Remove Geofence");

            try
            {
                
                if (mGoogleApiClient == null || !mGoogleApiClient.IsConnected)
                {

                    return false;
                }

                Intent GeoFenceIntent = new Android.Content.Intent(Android.App.Application.Context, typeof(LocationService));
                PendingIntent mGeofencePendingIntent = PendingIntent.GetService(Android.App.Application.Context, 0, GeoFenceIntent, PendingIntentFlags.UpdateCurrent);
                PendingResult FenceResult = LocationServices.GeofencingApi.RemoveGeofences(mGoogleApiClient, mGeofencePendingIntent);

                if (Forms.IsInitialized)
                {
                    var notificationService = DependencyService.Get<LorroLio.Services.ILocalNotification>();
                    notificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "Removing Geofence");
                }
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }


        // Saves the position as the last geofence centre and registers two circular geofences
        // around it that never expire. It returns false when the client is not connected or
        // geofencing is disabled, and true once the request is submitted, without waiting for its
        // result.
        public bool AddGeofence(LorroLio.DataAccess.GpsPosition pos)
        {
            try
            {
                Log.Verbose("Setting Geofence at: " + pos.Latitude + "," + pos.Longitude);

				if (pos == null)
					return false;
                
                if (mGoogleApiClient == null || !mGoogleApiClient.IsConnected)
                {
                    return false;
                }

				if (!LorroLio.Helpers.Settings.EnableGeofence)
				{
					return false;
				}


                // Saving happens before registration, which also stops Scanning from seeding
                // another geofence.
                LorroLio.Helpers.Settings.LastGeofenceLatitude = pos.Latitude;
                LorroLio.Helpers.Settings.LastGeofenceLongitude = pos.Longitude;

                List<IGeofence> myGeoFencesList = new List<IGeofence>();
                // The tight fence uses the configured radius. The loose fence below uses 1500 m.
                // Both share this service's PendingIntent, so an exit from either reaches
                // HandleIntent.
                myGeoFencesList.Add(new Android.Gms.Location.GeofenceBuilder()
                            .SetRequestId("Norderio-LastKnownLocation")
                            .SetCircularRegion(pos.Latitude, pos.Longitude, LorroLio.Helpers.Settings.GeoFenceRadius) //300 meter radius
                            .SetExpirationDuration(-1) //infinite
                            .SetTransitionTypes(Android.Gms.Location.Geofence.GeofenceTransitionExit | Android.Gms.Location.Geofence.GeofenceTransitionEnter)
                            .Build());
                myGeoFencesList.Add(new Android.Gms.Location.GeofenceBuilder()
                            .SetRequestId("Norderio-LastKnownLocationLoose")
                            .SetCircularRegion(pos.Latitude, pos.Longitude, 1500) //1500 meter radius
                            .SetExpirationDuration(-1) //infinite
                            .SetTransitionTypes(Android.Gms.Location.Geofence.GeofenceTransitionExit | Android.Gms.Location.Geofence.GeofenceTransitionEnter)
                            .Build());

                GeofencingRequest.Builder builder = new Android.Gms.Location.GeofencingRequest.Builder();
                // With InitialTriggerExit, a device already outside a fence when it is added gets
                // an exit transition right away, which can auto-start a trip.
                builder.SetInitialTrigger(GeofencingRequest.InitialTriggerExit);
                builder.AddGeofences(myGeoFencesList);

                GeofencingRequest GeoFenceRequest = builder.Build();


                Android.Content.Intent GeoFenceIntent = new Android.Content.Intent(Android.App.Application.Context, typeof(LocationService));
                PendingIntent mGeofencePendingIntent = PendingIntent.GetService(Android.App.Application.Context, 0, GeoFenceIntent, PendingIntentFlags.UpdateCurrent);

                PendingResult FenceResult = LocationServices.GeofencingApi.AddGeofences(mGoogleApiClient, GeoFenceRequest, mGeofencePendingIntent);

                if (Forms.IsInitialized)
                {
                    var notificationService = DependencyService.Get<LorroLio.Services.ILocalNotification>();
                    notificationService.RaiseLocalNotification(LorroLio.Services.NotificationClass.Debug, "Norderio Tracker", "Adding Geofence");
                }
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        // Returns the last known fix from the "gps" provider as a GpsPosition, or null when there
        // is none. Unlike the listener paths, it keeps the fix time as its timestamp.
        public async Task<LorroLio.DataAccess.GpsPosition> GetPositionAsync(TimeSpan? timeout)
		{
            Android.Locations.Location location = LocMgr.GetLastKnownLocation("gps");

            if (location == null)
                return null;

            LorroLio.DataAccess.GpsPosition position = new LorroLio.DataAccess.GpsPosition();


            DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime dt = _unixEpoch.AddMilliseconds(location.Time);

            position.Timestamp = dt.Ticks;
            position.Altitude = location.Altitude;
            position.Longitude = location.Longitude;
            position.Latitude = location.Latitude;
            position.Heading = location.Bearing;
            position.SpeedKph = location.Speed * 3.6;
            position.AccuracyMeters = location.Accuracy;

            return position;
        }

    }
}
