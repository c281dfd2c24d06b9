/*
 * Keeps the app's user and device settings as static properties backed by the cross-platform
 * settings store, plus a few in-memory fields and unit-formatting helpers. Most properties read
 * and write CrossSettings.Current on every access, so there is no cache and no separate load or
 * save step. List and policy properties round-trip through Newtonsoft JSON text on every get and
 * set. CurrentSettingsAsJson reflects over the properties to export a name-to-text map, and
 * SetCurrentSettingsAsJson applies a received map only when its DeviceId matches AuthClientId.
 * Some setters have side effects: AppVersion reports changes to the backend, and a non-empty
 * PairedExternalDeviceName resets pairing state and reconfigures beacon scanning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LorroLio.Helpers
{
    /// <summary>
    /// Every persisted property uses nameof(property) as its store key. Renaming a property
    /// therefore moves it to a new key, and the previously saved value is no longer read, so the
    /// property returns its default.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// As a const, this value is copied into callers at compile time, so callers in other
        /// assemblies keep the old value until they are rebuilt.
        /// </summary>
        public const int GeoFenceRadius = 300;

        private const string SettingsKey = "LorroLio";

        /// <summary>
        /// Default returned by the auth and JSON-backed properties when their key has never been
        /// written.
        /// </summary>
        static readonly string SettingsDefault = string.Empty;
        /// <summary>
        /// Builds a flat JSON object from every property declared on this class, public or private,
        /// calling each static getter with a null target. Each value is stored as its ToString
        /// text, or null. Fields such as GeoFenceRadius or DeviceModel are not properties and are
        /// left out. Bools come out as True or False, which bool.Parse accepts. List and policy
        /// properties contribute their ToString result rather than JSON, while the private
        /// ServerTripListJson and CurrentPolicyJson contribute their stored JSON text.
        /// </summary>
        internal static string CurrentSettingsAsJson()
        {
            var d = new System.Collections.Generic.Dictionary<string, string>();
            var props = typeof(Settings).GetRuntimeProperties();
            foreach (var prop in props)
            {
                // Reading each property runs its getter, so the JSON-backed properties deserialize
                // here, and malformed stored JSON throws out of the whole export. Add cannot meet
                // a duplicate because property names on one type are unique.
                d.Add(prop.Name, prop.GetValue(null)?.ToString());
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(d);
        }

        public static void SetCurrentSettingsAsJson(string json)
        {

            // Logged before parsing, so rejected or malformed input still appears in the verbose
            // log.
            Serilog.Log.Verbose($"SetCurrentSettingsAsJson: {json}");
            // Every key read below must be present. The dictionary indexer throws
            // KeyNotFoundException for a missing key, and bool.Parse throws on null or on text
            // other than true or false in any letter case.
            var d = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(json);
            // Input for another device is ignored without error. The DeviceId key must be present
            // and equal to the stored AuthClientId.
            if (d["DeviceId"] != AuthClientId)
                return;
            // Values are written one at a time straight to the store, so if a later parse throws,
            // the settings assigned before it stay changed.
            StartStopNotifications = bool.Parse(d["StartStopNotifications"]);
            DebugNotifications = bool.Parse(d["DebugNotifications"]);
            ScoreNotifications = bool.Parse(d["ScoreNotifications"]);
            WiFiOnlyUpload = bool.Parse(d["WiFiOnlyUpload"]);
            EnableGeofence = bool.Parse(d["EnableGeofence"]);
            EnableiBeaconScan = bool.Parse(d["EnableiBeaconScan"]);
            EnableGenericiBeaconScan = bool.Parse(d["EnableGenericiBeaconScan"]);
            RequireBeaconForGpsStart = bool.Parse(d["RequireBeaconForGpsStart"]);
            ForceStartOnBeacon = bool.Parse(d["ForceStartOnBeacon"]);
            RequireVehicleActivityForGpsStart = bool.Parse(d["RequireVehicleActivityForGpsStart"]);
            AutoStartTracking = bool.Parse(d["AutoStartTracking"]);
            UseImperialSpeedUnit = bool.Parse(d["UseImperialSpeedUnit"]);
            // Order matters here. A non-empty name makes the setter force EnableiBeaconScan on,
            // overriding the value applied just above, and it also clears PairedExternalDeviceId.
            // An empty name leaves both as they are.
            PairedExternalDeviceName = d["PairedExternalDeviceName"];
            UseHandsetMotion = bool.Parse(d["UseHandsetMotion"]);
        }

        /// <summary>
        /// Resolved on every access rather than cached. Each property below goes straight to the
        /// platform store on each get and set, so reads reflect the latest write but each costs a
        /// store lookup.
        /// </summary>
        static Plugin.Settings.Abstractions.ISettings AppSettings => Plugin.Settings.CrossSettings.Current;

        public static string LatestDongleFirmware
        {
            get => AppSettings.GetValueOrDefault(nameof(LatestDongleFirmware), "");
            set => AppSettings.AddOrUpdateValue(nameof(LatestDongleFirmware), value);
        }
        /// <summary>
        /// Empty by default: the server addresses stay as the code writes them.
        /// </summary>
        public static string ServerAddress
        {
            get => AppSettings.GetValueOrDefault(nameof(ServerAddress), "");
            set => AppSettings.AddOrUpdateValue(nameof(ServerAddress), value);
        }
        /// <summary>
        /// Gives a written server URL the scheme, host and port of ServerAddress, when that is set.
        /// </summary>
        public static string ServerUrl(string url)
        {
            if (string.IsNullOrEmpty(ServerAddress))
                return url;
            // ServerAddress must be an absolute URI here, or the Uri constructor throws
            // UriFormatException.
            var server = new Uri(ServerAddress);
            // Only the scheme, host and port are replaced; the path, query and fragment of url are
            // kept. When ServerAddress names no port, Uri.Port supplies the scheme's default port,
            // and AbsoluteUri then omits it.
            return new UriBuilder(url) { Scheme = server.Scheme, Host = server.Host, Port = server.Port }.Uri.AbsoluteUri;
        }
        /// <summary>
        /// Gives a written server host name the host of ServerAddress, when that is set.
        /// </summary>
        public static string ServerHost(string host)
        {
            // Only the host is taken, so any scheme, port or path in ServerAddress is dropped. A
            // non-absolute ServerAddress throws UriFormatException.
            return string.IsNullOrEmpty(ServerAddress) ? host : new Uri(ServerAddress).Host;
        }
        public static string NorderioDongleFirmwareVersion
        {
            get => AppSettings.GetValueOrDefault(nameof(NorderioDongleFirmwareVersion), "");
            set => AppSettings.AddOrUpdateValue(nameof(NorderioDongleFirmwareVersion), value);
        }

        public static string AppVersion
        {
            // Before anything is stored, reads return 0.2, so the first assignment of any other
            // version counts as a change.
            get => AppSettings.GetValueOrDefault(nameof(AppVersion), "0.2");
            set
            {
                // Because the setter compares against the stored value, assigning the same version
                // again stores and reports nothing.
                if (value != AppVersion)
                {
                    AppSettings.AddOrUpdateValue(nameof(AppVersion), value);
                    var d = new System.Collections.Generic.Dictionary<string, string>();
                    d.Add("AppVersionChange", value);
                    // The change is reported as a FraudMessage UDP message carrying only the new
                    // version under AppVersionChange. It is sent after the store write, so if the
                    // send throws, the new version is already saved.
                    DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.FraudMessage, d);
                }
            }
        }
        public static bool AndroidServiceStartForeground
        {
            get => AppSettings.GetValueOrDefault(nameof(AndroidServiceStartForeground), false);
            set => AppSettings.AddOrUpdateValue(nameof(AndroidServiceStartForeground), value);
        }
        /// <summary>
        /// Held in memory only, unlike its neighbours. It starts at DateTime.MinValue in each
        /// process and is lost on restart, whereas LastHeartBeat is persisted.
        /// </summary>
        public static DateTime LastServerComms { get; set; } = DateTime.MinValue;
        public static DateTime LastHeartBeat
        {
            get => AppSettings.GetValueOrDefault(nameof(LastHeartBeat), DateTime.MinValue);
            set => AppSettings.AddOrUpdateValue(nameof(LastHeartBeat), value);
        }
        public static string PushDeviceToken
        {
            get => AppSettings.GetValueOrDefault(nameof(PushDeviceToken), "");
            set => AppSettings.AddOrUpdateValue(nameof(PushDeviceToken), value);
        }
        public static bool RealTimeTracking
        {
            get => AppSettings.GetValueOrDefault(nameof(RealTimeTracking), false);
            set => AppSettings.AddOrUpdateValue(nameof(RealTimeTracking), value);
        }
        public static bool UseHandsetMotion
        {
            get => AppSettings.GetValueOrDefault(nameof(UseHandsetMotion), false);
            set => AppSettings.AddOrUpdateValue(nameof(UseHandsetMotion), value);
        }

        /// <summary>
        /// Defaults differ per flag. Most flags start false, while ScoreNotifications,
        /// EnableGeofence, ForceStartOnBeacon, RequireVehicleActivityForGpsStart, IsAnonymousClient
        /// and AutoStartTracking start true until first written.
        /// </summary>
        public static bool StartStopNotifications
        {
            get => AppSettings.GetValueOrDefault(nameof(StartStopNotifications), false);
            set => AppSettings.AddOrUpdateValue(nameof(StartStopNotifications), value);
        }
        public static bool ScoreNotifications
        {
            get => AppSettings.GetValueOrDefault(nameof(ScoreNotifications), true);
            set => AppSettings.AddOrUpdateValue(nameof(ScoreNotifications), value);
        }
        public static bool DebugNotifications
        {
            get => AppSettings.GetValueOrDefault(nameof(DebugNotifications), false);
            set => AppSettings.AddOrUpdateValue(nameof(DebugNotifications), value);
        }
        public static bool WiFiOnlyUpload
        {
            get => AppSettings.GetValueOrDefault(nameof(WiFiOnlyUpload), false);
            set => AppSettings.AddOrUpdateValue(nameof(WiFiOnlyUpload), value);
        }
        public static bool EnableGeofence
        {
            get => AppSettings.GetValueOrDefault(nameof(EnableGeofence), true);
            set => AppSettings.AddOrUpdateValue(nameof(EnableGeofence), value);
        }
        public static bool EnableiBeaconScan
        {
            get => AppSettings.GetValueOrDefault(nameof(EnableiBeaconScan), false);
            set => AppSettings.AddOrUpdateValue(nameof(EnableiBeaconScan), value);
        }
        public static bool EnableGenericiBeaconScan
        {
            get => AppSettings.GetValueOrDefault(nameof(EnableGenericiBeaconScan), false);
            set => AppSettings.AddOrUpdateValue(nameof(EnableGenericiBeaconScan), value);
        }
        public static bool RequireBeaconForGpsStart
        {
            get => AppSettings.GetValueOrDefault(nameof(RequireBeaconForGpsStart), false);
            set => AppSettings.AddOrUpdateValue(nameof(RequireBeaconForGpsStart), value);
        }
        public static bool ForceStartOnBeacon
        {
            get => AppSettings.GetValueOrDefault(nameof(ForceStartOnBeacon), true);
            set => AppSettings.AddOrUpdateValue(nameof(ForceStartOnBeacon), value);
        }
        public static bool RequireVehicleActivityForGpsStart
        {
            get => AppSettings.GetValueOrDefault(nameof(RequireVehicleActivityForGpsStart), true);
            set => AppSettings.AddOrUpdateValue(nameof(RequireVehicleActivityForGpsStart), value);
        }
        public static bool IsAnonymousClient
        {
            get => AppSettings.GetValueOrDefault(nameof(IsAnonymousClient), true);
            set => AppSettings.AddOrUpdateValue(nameof(IsAnonymousClient), value);
        }
        public static bool AutoStartTracking
        {
            get => AppSettings.GetValueOrDefault(nameof(AutoStartTracking), true);
            set => AppSettings.AddOrUpdateValue(nameof(AutoStartTracking), value);
        }
        public static DateTime LastOrientationDate
        {
            get => AppSettings.GetValueOrDefault(nameof(LastOrientationDate), DateTime.MinValue);
            set => AppSettings.AddOrUpdateValue(nameof(LastOrientationDate), value);
        }

        public static bool ResetOrientation
        {
            get => AppSettings.GetValueOrDefault(nameof(ResetOrientation), false);
            set => AppSettings.AddOrUpdateValue(nameof(ResetOrientation), value);
        }
        public static string PairedExternalDeviceName
        {
            get => AppSettings.GetValueOrDefault(nameof(PairedExternalDeviceName), "");
            set
            {
                // The name is stored before the side effects run. The side effects run on every
                // non-empty assignment, even one that repeats the current name.
                AppSettings.AddOrUpdateValue(nameof(PairedExternalDeviceName), value);
                if (!string.IsNullOrEmpty(value))
                {
                    ResetOrientation = true;
                    // Clears the id stored for any previous device; it stays empty until assigned
                    // again.
                    PairedExternalDeviceId = "";
                    EnableiBeaconScan = true;
                    // Requires an IGeofenceService implementation registered with Xamarin.Forms
                    // DependencyService. This call runs last, after the flags and id above are
                    // stored.
                    Xamarin.Forms.DependencyService.Get<Services.IGeofenceService>().ReConfigureBeacons();
                }
            }
        }
        public static string DeviceName
        {
            get => AppSettings.GetValueOrDefault(nameof(DeviceName), "");
            set => AppSettings.AddOrUpdateValue(nameof(DeviceName), value);
        }
        public static string PairedExternalDeviceId
        {
            get => AppSettings.GetValueOrDefault(nameof(PairedExternalDeviceId), "");
            set => AppSettings.AddOrUpdateValue(nameof(PairedExternalDeviceId), value);
        }
        /// <summary>
        /// A plain static field, not persisted. It returns to this value on each start and can be
        /// changed at run time by any caller.
        /// </summary>
        public static string PairedExternalObdDeviceNamePreferred = "IOS-Vlink";
        public static string PairedExternalObdDeviceName
        {
            get => AppSettings.GetValueOrDefault(nameof(PairedExternalObdDeviceName), "");
            
            set => AppSettings.AddOrUpdateValue(nameof(PairedExternalObdDeviceName), value);
        }
        public static string PairedExternalObdDeviceId
        {
            get => AppSettings.GetValueOrDefault(nameof(PairedExternalObdDeviceId), "");
            set => AppSettings.AddOrUpdateValue(nameof(PairedExternalObdDeviceId), value);
        }
        public static string AuthUsername
        {
            get => AppSettings.GetValueOrDefault(nameof(AuthUsername), "");
            set => AppSettings.AddOrUpdateValue(nameof(AuthUsername), value);
        }
        public static string AuthAccessToken
        {
            get => AppSettings.GetValueOrDefault(nameof(AuthAccessToken), SettingsDefault);
            set => AppSettings.AddOrUpdateValue(nameof(AuthAccessToken), value);
        }
        public static string AuthRefreshToken
        {
            get => AppSettings.GetValueOrDefault(nameof(AuthRefreshToken), SettingsDefault);
            set => AppSettings.AddOrUpdateValue(nameof(AuthRefreshToken), value);
        }
        public static string AuthClientId
        {
            get => AppSettings.GetValueOrDefault(nameof(AuthClientId), SettingsDefault);
            set => AppSettings.AddOrUpdateValue(nameof(AuthClientId), value);
        }
        public static string AuthClientSecret
        {
            get => AppSettings.GetValueOrDefault(nameof(AuthClientSecret), SettingsDefault);
            set => AppSettings.AddOrUpdateValue(nameof(AuthClientSecret), value);
        }

        public static string AuthAccessTokenExpire
        {
            get => AppSettings.GetValueOrDefault(nameof(AuthAccessTokenExpire), SettingsDefault);
            set => AppSettings.AddOrUpdateValue(nameof(AuthAccessTokenExpire), value);
        }
        /// <summary>
        /// Raw JSON text behind ServerTripList. It is private, so callers go through the typed
        /// property.
        /// </summary>
        private static string ServerTripListJson
        {
            get => AppSettings.GetValueOrDefault(nameof(ServerTripListJson), SettingsDefault);
            set => AppSettings.AddOrUpdateValue(nameof(ServerTripListJson), value);
        }
        public static List<DataAccess.ServerTrip> ServerTripList
        {
            // Deserializes on every read, so each get returns a fresh list. Changes made to that
            // list are not saved until the whole list is assigned back, and malformed stored JSON
            // throws here.
            get => Newtonsoft.Json.JsonConvert.DeserializeObject<List<DataAccess.ServerTrip>>(ServerTripListJson);
            set => ServerTripListJson = Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }
        public static List<DataAccess.ServerMobileNotification> MobileNotificationList
        {
            get
            {
                // The key is nameof this local, which is MobileNotificationListJson; ToString on
                // it changes nothing. The getter and setter must keep the same local name for
                // their keys to match. As with ServerTripList, each read yields a new list.
                string MobileNotificationListJson = AppSettings.GetValueOrDefault(nameof(MobileNotificationListJson).ToString(), SettingsDefault);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<DataAccess.ServerMobileNotification>>(MobileNotificationListJson);
            }
            set
            {
                var MobileNotificationListJson = Newtonsoft.Json.JsonConvert.SerializeObject(value);
                AppSettings.AddOrUpdateValue(nameof(MobileNotificationListJson).ToString(), MobileNotificationListJson);
            }
        }
        private static string CurrentPolicyJson
        {
            get => AppSettings.GetValueOrDefault(nameof(CurrentPolicyJson), SettingsDefault);
            set => AppSettings.AddOrUpdateValue(nameof(CurrentPolicyJson), value);
        }
        public static DataAccess.ServerPolicy CurrentPolicy
        {
            // Same round trip as ServerTripList: each read gives a new object, and changes are
            // saved only by assigning a whole policy back.
            get => Newtonsoft.Json.JsonConvert.DeserializeObject<DataAccess.ServerPolicy>(CurrentPolicyJson);
            set => CurrentPolicyJson = Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }
        /// <summary>
        /// These statistics are plain stored values. Nothing in this class computes them, so they
        /// change only when assigned.
        /// </summary>
        public static int DeviceStatsTotalValidTripCount
        {
            get => AppSettings.GetValueOrDefault(nameof(DeviceStatsTotalValidTripCount), 0);
            set => AppSettings.AddOrUpdateValue(nameof(DeviceStatsTotalValidTripCount), value);
        }
        public static double DeviceStatsTotalValidDistanceKm
        {
            get => AppSettings.GetValueOrDefault(nameof(DeviceStatsTotalValidDistanceKm), 0.0);
            set => AppSettings.AddOrUpdateValue(nameof(DeviceStatsTotalValidDistanceKm), value);
        }
        public static double DeviceStatsTotalValidDurationMinutes
        {
            get => AppSettings.GetValueOrDefault(nameof(DeviceStatsTotalValidDurationMinutes), 0.0);
            set => AppSettings.AddOrUpdateValue(nameof(DeviceStatsTotalValidDurationMinutes), value);
        }

        public static bool UseImperialSpeedUnit
        {
            get => AppSettings.GetValueOrDefault(nameof(UseImperialSpeedUnit), false);
            set => AppSettings.AddOrUpdateValue(nameof(UseImperialSpeedUnit), value);
        }
		/// <summary>
		/// Latitude and longitude are separate keys written by separate calls. A reader between the
		/// two assignments can see one new and one old coordinate. Both default to 0.0.
		/// </summary>
		public static double LastGeofenceLatitude
		{
			get => AppSettings.GetValueOrDefault(nameof(LastGeofenceLatitude), 0.0);
			set => AppSettings.AddOrUpdateValue(nameof(LastGeofenceLatitude), value);
		}
		public static double LastGeofenceLongitude
		{
			get => AppSettings.GetValueOrDefault(nameof(LastGeofenceLongitude), 0.0);
			set => AppSettings.AddOrUpdateValue(nameof(LastGeofenceLongitude), value);
		}
        public static string NorderioDongleDeviceHardwareId
        {
            get => AppSettings.GetValueOrDefault(nameof(NorderioDongleDeviceHardwareId), "");
            set => AppSettings.AddOrUpdateValue(nameof(NorderioDongleDeviceHardwareId), value);
        }
        public static string NorderioDongleDeviceSerialId
        {
            get => AppSettings.GetValueOrDefault(nameof(NorderioDongleDeviceSerialId), "");
            set => AppSettings.AddOrUpdateValue(nameof(NorderioDongleDeviceSerialId), value);
        }
        /// <summary>
        /// Read once when the class is initialized and kept for the process; this value is not
        /// persisted.
        /// </summary>
        public static string DeviceModel = Plugin.DeviceInfo.CrossDeviceInfo.Current.Model;
        static internal bool AlwaysUploadLogs = false;
        public static bool LabApp { get; set; } = false;
        /// <summary>
        /// These are in-memory values with no store behind them. They keep their defaults, null or
        /// 0, in each run until assigned.
        /// </summary>
        public static Type MainActivityType;
        public static string AppName { get; set; }
        public static int AppIconSmall;
        /// <summary>
        /// Converts using SerializationHelper.KPH_TO_MPH when UseImperialSpeedUnit is on. Otherwise
        /// the input is returned unchanged, so 100 stays 100.
        /// </summary>
        public static double GetSpeedInUserUnit(double SpeedKph)
        {
            if (Settings.UseImperialSpeedUnit)
                return SpeedKph * SerializationHelper.KPH_TO_MPH;
            return SpeedKph;
        }
        public static string GetSpeedUnitPostfix()
        {
            if (Settings.UseImperialSpeedUnit)
                return "MPH";
            return "KPH";
        }
        public static string GetFormattedSpeedAndUnit(double SpeedKph)
        {
            // Rounds to whole units with Math.Round's default round-to-even rule. In metric, 86.5
            // gives 86 KPH and 87.6 gives 88 KPH. The number is formatted with the current
            // culture.
            return Math.Round(GetSpeedInUserUnit(SpeedKph), 0) + " " + GetSpeedUnitPostfix();
        }
        /// <summary>
        /// Every speed and distance helper reads UseImperialSpeedUnit on each call, so that one
        /// flag switches both speed and distance units.
        /// </summary>
        public static double GetDistanceInUserUnit(double DistanceKm)
        {
            if (Settings.UseImperialSpeedUnit)
                return DistanceKm * SerializationHelper.KM_TO_MILE;
            return DistanceKm;
        }
        public static string GetDistanceUnitPostfix()
        {
            if (Settings.UseImperialSpeedUnit)
                return "mi";
            return "km";
        }
        /// <summary>
        /// dp must be 0 to 15, or Math.Round throws ArgumentOutOfRangeException. In metric, 3.14159
        /// with dp 1 gives 3.1 km, formatted with the current culture.
        /// </summary>
        public static string GetFormattedDistanceAndUnit(double DistanceKm, int dp)
        {
            return Math.Round(GetDistanceInUserUnit(DistanceKm), dp) + " " + Settings.GetDistanceUnitPostfix();
        }
        /// <summary>
        /// Same as the overload above with dp fixed at 2, so 3.14159 km in metric gives 3.14 km.
        /// </summary>
        public static string GetFormattedDistanceAndUnit(double DistanceKm)
        {
            return Math.Round(GetDistanceInUserUnit(DistanceKm), 2) + " " + Settings.GetDistanceUnitPostfix();
        }
    }
}
