/*
 * Tests drive the Android app end to end through a simulated phone. Activity results and location
 * fixes start and end trips, and the tests also cover manual starts, geofence exits, realtime
 * position upload and switching notification classes on and off. Each test begins with Arrange,
 * which leaves the app signed in, with no trip and the phone reported at rest. Settings and
 * private fields of the shared singletons that a test changes are put back in its finally block,
 * because those objects outlive the test. PostedSince compares notification ids with a snapshot
 * taken before an action, so notices left by earlier steps don't count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Gms.Location;
using Android.Host;
using Android.Locations;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.Services;
using Xamarin.Forms;
using Xunit;
using ZensaRen.Droid.Services;

namespace LorroLio.Tests
{
    /// <summary>The Android app (issue 4): trip detection, manual start, geofence exit and notification classes.</summary>
    public class AndroidAppTests
    {
        /// <summary>
        /// The private core singleton: the tests read its trip state and current position, and
        /// change one of its fields by reflection.
        /// </summary>
        static NorderioCoreLocationPrivate Core => NorderioCoreLocationPrivate.Instance;

        /// <summary>
        /// The order matters: the app must be started before sign-in. NoTrip ends any trip an
        /// earlier test left running.
        /// </summary>
        internal static async Task Arrange()
        {
            await TheApp.StartAsync();
            TheApp.SignIn();
            await TheApp.NoTrip();
            // Play services reports the phone at rest, so only the start under test can switch GPS on.
            Assert.True(Phone.SendActivity(DetectedActivity.Still, 90));
            // Idle lets the work posted for the still result finish, so its effect is settled
            // before the test sends its own input.
            TheApp.Idle();
        }

        /// <summary>The notifications posted since the snapshot of ids.</summary>
        static List<Notification> PostedSince(ICollection<int> before) =>
            Phone.Notifications.Where(n => !before.Contains(n.Key)).Select(n => n.Value).ToList();

        [Fact]
        public async Task VehicleActivityAndFixesStartATripStoredInSqliteAndFixesAtRestEndIt()
        {
            await Arrange();
            // The inactivity time (240 s) is cut to 2 s so that the rest fixes end the trip within the test.
            var timeout = typeof(NorderioCoreLocationPrivate).GetField("locationChangeTimeout", BindingFlags.NonPublic | BindingFlags.Instance);
            // The field is set on the shared Instance, so the finally must put back 240. Without
            // that, every later test in the run would see trips end after two idle seconds.
            timeout.SetValue(Core, 2);
            try
            {
                // An in-vehicle result with confidence 90 must switch GPS to a request every 1000
                // ms and 0 m, which the next assertion checks in the phone's request list.
                Assert.True(Phone.SendActivity(DetectedActivity.InVehicle, 90));
                TheApp.Idle();
                Assert.Contains("gps every 1000 ms, 0 m", Phone.LocationRequests);

                // lat is raised before each call, so the first fix is at 51.50015 and the
                // seventieth at 51.5 + 70 × 0.00015 = 51.5105. Each fix moves north by the same
                // step.
                double lat = 51.5;
                for (int i = 0; i < 70; i++)
                    await Phone.FeedLocation(lat += 0.00015, -0.12, 15, 0);
                var trip = Core.CurrentTrip;
                Assert.NotNull(trip);
                // The start reason is read back from the database by the trip's id, so the check
                // covers what was stored, not only the in-memory trip.
                Assert.Equal(AutoStartReason.VehicleActivityDetected, TrackingDatabase.Instance.GetTripById(trip.TripId).StartReason);
                // This takes the points stored between the trip's start time and now. Requiring
                // more than 60 of the 70 fixes lets a few go unstored.
                var fixes = TrackingDatabase.Instance.GetTripGpsPointsByDate(trip.StartTime, DateTime.UtcNow).ToList();
                Assert.True(fixes.Count > 60);
                // Each entry is a key/value pair, and one of them must record the auto-start
                // reason as text.
                Assert.Contains(fixes, f => (f.Key, f.Value) == ("AutoStartReason", "VehicleActivityDetected"));

                // Sixty fixes at the last latitude, with 0 where the moving fixes passed 15. The
                // position stops changing, so the shortened timeout can end the trip.
                for (int i = 0; i < 60; i++)
                    await Phone.FeedLocation(lat, -0.12, 0, 0);
                // Eventually polls the condition until it holds or the limit of 10 runs out.
                Assert.True(await TheApp.Eventually(() => !Core.InTrip, 10));
                // An EndTime still at DateTime.MinValue would mean the stored trip was never
                // closed.
                Assert.NotEqual(DateTime.MinValue, TrackingDatabase.Instance.GetTripById(trip.TripId).EndTime);
            }
            finally
            {
                // Restored even when an assertion failed, then any trip still open is ended.
                timeout.SetValue(Core, 240);
                await TheApp.NoTrip();
            }
        }

        /// <summary>
        /// The stored fence coordinates and auto-start flag are saved first. Zeroing the stored
        /// coordinates means a later value of 51.52 can only come from this run.
        /// </summary>
        [Fact]
        public async Task AServiceStartWithoutATripPlacesTheFirstGeofenceAtTheLastFixAndLeavesNoRecordingNotice()
        {
            await Arrange();
            double fenceLat = Settings.LastGeofenceLatitude, fenceLon = Settings.LastGeofenceLongitude;
            var autoStart = Settings.AutoStartTracking;
            Settings.LastGeofenceLatitude = 0;
            Settings.LastGeofenceLongitude = 0;
            // Without auto-start the fix can't switch GPS on (which keeps the notice up for the trip).
            Settings.AutoStartTracking = false;
            try
            {
                // Between trips the service listens to the network provider.
                Assert.Equal(1, await Phone.FeedLocation(51.52, -0.13, 0, provider: "network"));
                // The service's alarm starts it again, and each start runs the scan pass.
                Assert.True(Phone.FireAlarm());
                // Idle lets the restarted service finish its pass before the fence is checked.
                TheApp.Idle();
                // The fence must sit exactly on the network fix that was fed before the alarm.
                Assert.Contains(Phone.Geofences, g => g.Latitude == 51.52 && g.Longitude == -0.13);
                Assert.Equal(51.52, Settings.LastGeofenceLatitude);
                // This checks every notification on the phone, not only new ones, so any leftover
                // "Recording Trip" notice would also fail the test.
                Assert.DoesNotContain(Phone.Notifications.Values, n => n.Text == "Recording Trip");
            }
            finally
            {
                Settings.AutoStartTracking = autoStart;
                // The fence placed by this test is removed before the saved coordinates are put
                // back.
                DependencyService.Get<IGeofenceService>().RemoveGeofence();
                Settings.LastGeofenceLatitude = fenceLat;
                Settings.LastGeofenceLongitude = fenceLon;
            }
        }

        [Fact]
        public async Task WithRealtimeTrackingOnATripSendsItsPositionsToThePortal()
        {
            await Arrange();
            Settings.RealTimeTracking = true;
            // Only UDP messages after this count are searched, so messages from earlier tests
            // can't satisfy the check.
            var before = TheApp.Server.State.UdpMessages.Count;
            try
            {
                // The start runs on the phone's main thread.
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                // The trip id is read straight after the start, and the realtime message must
                // carry it as text.
                var trip = Core.CurrentTrip.TripId.ToString();
                Assert.Equal(1, await Phone.FeedLocation(51.4321, -0.1234, 40));
                // The coordinates are matched as substrings of the message text.
                Assert.True(await TheApp.Sent(m => m.Contains("RealtimeTripTracking") && m.Contains(trip) && m.Contains("51.4321") && m.Contains("-0.1234"), before));
            }
            finally
            {
                // Switched off again so later trips don't send realtime messages.
                Settings.RealTimeTracking = false;
                await TheApp.NoTrip();
            }
        }

        /// <summary>
        /// Arrange reported the phone still, so a GPS request seen here can only come from the
        /// manual start.
        /// </summary>
        [Fact]
        public async Task ManualStartOutsideAVehicleGetsGpsFixes()
        {
            await Arrange();
            try
            {
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                Assert.Contains("gps every 1000 ms, 0 m", Phone.LocationRequests);
                Assert.Equal(1, await Phone.FeedLocation(51.6, -0.1, 10));
                // The public instance's position must show the fix just fed.
                Assert.Equal(51.6, NorderioCoreLocation.Instance.CurrentPosition.Latitude);
            }
            finally
            {
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public async Task GeofenceExitAttemptsAStartOnlyWhenGeofencingIsOn()
        {
            await Arrange();
            // Debug notices are switched on so the "Attempting AutoStart" notice, a debug-class
            // one, gets posted.
            bool debug = Settings.DebugNotifications;
            double fenceLat = Settings.LastGeofenceLatitude, fenceLon = Settings.LastGeofenceLongitude;
            Settings.DebugNotifications = true;
            try
            {
                // The fence coordinates are saved above because adding a fence here can change the
                // stored ones, which the finally puts back.
                Assert.True(DependencyService.Get<IGeofenceService>().AddGeofence(new GpsPosition { Latitude = 51.5, Longitude = -0.12 }));
                // Snapshot of notification ids, so only notices from this exit are examined.
                var before = Phone.Notifications.Keys.ToList();
                Assert.True(Phone.SendGeofenceTransition(Geofence.GeofenceTransitionExit));
                TheApp.Idle();
                Assert.Contains(PostedSince(before), n => n.Text == "Attempting AutoStart - GeoFenceExit");

                // The first exit may have started a trip, so it is ended before the second case.
                await TheApp.NoTrip();
                Settings.EnableGeofence = false;
                before = Phone.Notifications.Keys.ToList();
                Assert.True(Phone.SendGeofenceTransition(Geofence.GeofenceTransitionExit));
                TheApp.Idle();
                // With geofencing off, the exit is still reported, but no start is attempted.
                Assert.Contains(PostedSince(before), n => n.Text == "Exit Geofence");
                Assert.DoesNotContain(PostedSince(before), n => n.Text.StartsWith("Attempting AutoStart"));
            }
            finally
            {
                // The finally turns geofencing back on and removes the fence added above.
                Settings.EnableGeofence = true;
                DependencyService.Get<IGeofenceService>().RemoveGeofence();
                Settings.LastGeofenceLatitude = fenceLat;
                Settings.LastGeofenceLongitude = fenceLon;
                Settings.DebugNotifications = debug;
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public async Task StartsWhileTheGpsProviderIsOffOrAfterItWasSwitchedOffAndOnLeaveNoWakeLockHeldOnceStopped()
        {
            await Arrange();
            try
            {
                // Each in-vehicle result attempts a start, and with the provider off GPS stays off.
                await Phone.SetProviderEnabled(LocationManager.GpsProvider, false);
                // Two in-vehicle results, each settled by Idle, give two start attempts while the
                // GPS provider is off.
                Assert.True(Phone.SendActivity(DetectedActivity.InVehicle, 90));
                TheApp.Idle();
                Assert.True(Phone.SendActivity(DetectedActivity.InVehicle, 90));
                TheApp.Idle();
                await TheApp.NoTrip();
                // No wake lock may remain held after the failed attempts and NoTrip.
                Assert.False(LocationService._mWakeLock.IsHeld);

                await Phone.SetProviderEnabled(LocationManager.GpsProvider, true);
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                // Switching the provider off and on again during a manual trip must leave a 1 s
                // GPS request in the phone's request list.
                await Phone.SetProviderEnabled(LocationManager.GpsProvider, false);
                await Phone.SetProviderEnabled(LocationManager.GpsProvider, true);
                TheApp.Idle();
                Assert.Contains("gps every 1000 ms, 0 m", Phone.LocationRequests);
                await TheApp.NoTrip();
                // The same wake-lock check, after a trip that saw the provider toggled.
                Assert.False(LocationService._mWakeLock.IsHeld);
            }
            finally
            {
                // The provider is turned back on even if an assertion failed, so later tests have
                // GPS.
                await Phone.SetProviderEnabled(LocationManager.GpsProvider, true);
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public async Task NotificationOfAClassSwitchedOffIsNotShown()
        {
            await Arrange();
            // Both notification classes are saved and set: debug off, start/stop on.
            bool debug = Settings.DebugNotifications, startStop = Settings.StartStopNotifications;
            Settings.DebugNotifications = false;
            Settings.StartStopNotifications = true;
            try
            {
                var before = Phone.Notifications.Keys.ToList();
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                TheApp.Idle();
                Assert.Contains(PostedSince(before), n => n.Text == "Starting Trip");
                // "Gps Enabled" must not appear while debug notices are off, even though the trip
                // started.
                Assert.DoesNotContain(PostedSince(before), n => n.Text.StartsWith("Gps Enabled"));

                // Start/stop notices are switched off before the stop, so the trip ends (checked
                // next) without an "Ending Trip" notice.
                Settings.StartStopNotifications = false;
                before = Phone.Notifications.Keys.ToList();
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.ManualStopTrip());
                TheApp.Idle();
                Assert.False(NorderioCoreLocation.Instance.InTrip);
                Assert.DoesNotContain(PostedSince(before), n => n.Text == "Ending Trip");
            }
            finally
            {
                Settings.DebugNotifications = debug;
                Settings.StartStopNotifications = startStop;
                await TheApp.NoTrip();
            }
        }
    }
}
