using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Gms.Location;
using Android.Host;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.Services;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using PortalServer;
using Xunit;

namespace LorroLio.Tests
{
    /// <summary>The core's slips (issue 8), through the core as the app joins it.</summary>
    public class CoreFaultTests
    {
        // TheApp.SignIn registers with these; a vendor registration with an email and an accepted code opens that account.
        const string Email = "driver@example.test", Code = "LORRO-2024";

        static NorderioCoreLocationPrivate Core => NorderioCoreLocationPrivate.Instance;

        /// <summary>Signed in as the anonymous client TheApp.SignIn makes, with the account email / code open on the portal.</summary>
        static async Task SignInAnonymously()
        {
            await TheApp.StartAsync();
            Assert.True(DorvaTia.Instance.RegisterAnonymousClient("Test", "Driver", Email, Code, out var error), error);
        }

        [Fact]
        public async Task PasswordLoginLeavesTheClientNotAnonymous()
        {
            await SignInAnonymously();
            try
            {
                Assert.True(DorvaTia.Instance.Authenticate(Email, Code, out var error), error);
                Assert.False(DorvaTia.Instance.IsAnonymousClient);
                Assert.False(Settings.IsAnonymousClient);
            }
            finally
            {
                await SignInAnonymously();
            }
        }

        [Fact]
        public async Task AfterLogoutNoTripStarts()
        {
            await SignInAnonymously();
            await TheApp.NoTrip();
            try
            {
                DorvaTia.Instance.Logout();
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                Assert.False(NorderioCoreLocation.Instance.InTrip);
            }
            finally
            {
                await TheApp.NoTrip();
                TheApp.SignIn();
            }
        }

        /// <summary>Signed in with a password while the portal hands out tokens that expire at once; its later tokens last an hour.</summary>
        static async Task SignedInWithAnExpiredToken(Func<DorvaTia, PortalState, Task> act)
        {
            await SignInAnonymously();
            var state = TheApp.Server.State;
            state.TokenLifetime = TimeSpan.Zero;
            try
            {
                Assert.True(DorvaTia.Instance.Authenticate(Email, Code, out var error), error);
                state.TokenLifetime = TimeSpan.FromHours(1);
                await act(DorvaTia.Instance, state);
            }
            finally
            {
                state.TokenLifetime = TimeSpan.FromHours(1);
                await SignInAnonymously();
            }
        }

        [Fact]
        public Task TokenThePortalNoLongerTakesIsRefreshedAndTheCallRetriedOnce() => SignedInWithAnExpiredToken(async (app, state) =>
        {
            // The phone holds the token valid for another hour (its clock lags the portal's), so no refresh comes before the call.
            typeof(DorvaTia).GetField("AccessTokenExpire", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, DateTime.UtcNow.AddHours(1));
            var refused = Settings.AuthAccessToken;
            var logs = state.FindClient(app.ClientId).Logs;
            int before = logs.Count;

            var reply = await app.CallWebserviceJson("XamarinUploadLogs", new Dictionary<string, object> { { "LogText", "log after a refused token" } });

            Assert.Equal("Ok", (string)reply?["Result"]);
            Assert.NotEqual(refused, Settings.AuthAccessToken);
            Assert.Equal(before + 1, logs.Count);
        });

        [Fact]
        public Task RefreshedTokenIsKeptForItsLifetime() => SignedInWithAnExpiredToken(async (app, state) =>
        {
            // The phone knows the token has expired: the first call refreshes it, the next one uses the new token.
            var expired = Settings.AuthAccessToken;
            var first = await app.CallWebserviceJson("XamarinUploadLogs", new Dictionary<string, object> { { "LogText", "first" } });
            var refreshed = Settings.AuthAccessToken;
            var second = await app.CallWebserviceJson("XamarinUploadLogs", new Dictionary<string, object> { { "LogText", "second" } });

            Assert.Equal(("Ok", "Ok"), ((string)first?["Result"], (string)second?["Result"]));
            Assert.NotEqual(expired, refreshed);
            Assert.Equal(refreshed, Settings.AuthAccessToken);
        });

        /// <summary>A notification of the tag's accelerometer characteristic, as the tag sends it.</summary>
        sealed class TagFrame : ICharacteristic
        {
            public TagFrame(int clock, bool highG, double accelXg)
            {
                Value = new byte[17];
                BitConverter.GetBytes(clock).CopyTo(Value, 0);
                Value[4] = (byte)(1 | (highG ? 128 : 0));
                BitConverter.GetBytes((short)(accelXg * 2048)).CopyTo(Value, 5);
            }

            public byte[] Value { get; }
            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated { add { } remove { } }
            public Guid Id => Guid.Empty;
            public string StringValue => null;
            public Task<byte[]> ReadAsync(System.Threading.CancellationToken cancellationToken = default) => throw new NotSupportedException();
            public Task<bool> WriteAsync(byte[] data, System.Threading.CancellationToken cancellationToken = default) => throw new NotSupportedException();
            public Task StartUpdatesAsync() => throw new NotSupportedException();
            public Task StopUpdatesAsync() => throw new NotSupportedException();
        }

        [Fact]
        public async Task CrashWindowReportsItsIdToThePortalAndTagsTheFixesInIt()
        {
            await SignInAnonymously();
            await TheApp.NoTrip();
            try
            {
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                var trip = Core.CurrentTrip;
                var tag = NorderioExternalDeviceManager.Instance;
                // The tag's clock counts 10 ms. A second high-G sample 20 s (on its clock) after the first extends
                // the window; a sample 31 s after that closes it.
                tag.DecodeAccelerometer(tag, new CharacteristicUpdatedEventArgs(new TagFrame(5000, true, 4)));
                double lat = 51.5;
                for (int i = 0; i < 6; i++)
                    await Phone.FeedLocation(lat += 0.0002, -0.12, 15);
                tag.DecodeAccelerometer(tag, new CharacteristicUpdatedEventArgs(new TagFrame(5000 + 2000, true, 5)));
                Assert.Empty(TheApp.Server.State.Crashes.Where(c => c.TripId == trip.TripId.ToString()));
                tag.DecodeAccelerometer(tag, new CharacteristicUpdatedEventArgs(new TagFrame(5000 + 2000 + 3100, false, 1)));

                Assert.True(await TheApp.Eventually(() => TheApp.Server.State.Crashes.Any(c => c.TripId == trip.TripId.ToString())));
                var crashId = Guid.Parse(TheApp.Server.State.Crashes.Single(c => c.TripId == trip.TripId.ToString()).CrashId);
                var fixes = TrackingDatabase.Instance.GetTripGpsPointsByDate(trip.StartTime, DateTime.UtcNow).ToList();
                Assert.Equal(6, fixes.Count);
                Assert.All(fixes, f => Assert.Equal(("CrashId", crashId.ToString()), (f.Key, f.Value)));
            }
            finally
            {
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public async Task StoredFixesCarryKalmanSpeedAndHeading()
        {
            await SignInAnonymously();
            await TheApp.NoTrip();
            try
            {
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                var trip = Core.CurrentTrip;
                // The fixes are written to SQLite once more than 60 are buffered.
                double lon = -0.12;
                for (int i = 0; i < 62; i++)
                    await Phone.FeedLocation(51.5, lon += 0.0002, 15, 90);
                var fixes = TrackingDatabase.Instance.GetTripGpsPointsByDate(trip.StartTime, DateTime.UtcNow).ToList();
                Assert.Equal(61, fixes.Count);
                Assert.All(fixes.Skip(1), f => Assert.True(f.KalmanSpeedKph > 0 && f.KalmanHeading > 0, f.KalmanSpeedKph + " " + f.KalmanHeading));
            }
            finally
            {
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public void KalmanHeadingCrossesNorthTheShortWay()
        {
            var filter = new KalmanFilterSpeedHeading();
            var start = DateTime.UtcNow;
            GpsPosition Fix(int second, double heading) => new GpsPosition { Timestamp = start.AddSeconds(second).Ticks, Latitude = 51.5, Longitude = -0.12, SpeedKph = 50, Heading = heading };
            filter.Apply(Fix(0, 350));
            filter.Apply(Fix(1, 350));
            var heading = filter.Apply(Fix(2, 10)).KalmanHeading;
            Assert.True(heading > 350 || heading < 10, heading.ToString());
        }

        [Fact]
        public async Task OnFootStopLeavesTheTripToTheInactivityTime()
        {
            await SignInAnonymously();
            await TheApp.NoTrip();
            try
            {
                // A trip begun 4 minutes ago in an earlier run of the app is still open; the app carries on with it
                // (stop requests are ignored in a trip's first 3 minutes).
                TrackingDatabase.Instance.StartTrip(DateTime.UtcNow.AddMinutes(-4), AutoStartReason.Manual);
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                Assert.True(DateTime.UtcNow - Core.CurrentTrip.StartTime > TimeSpan.FromMinutes(3));

                Assert.True(Phone.SendActivity(DetectedActivity.OnFoot, 90));
                TheApp.Idle();
                var timer = (IAdvancedTimer)typeof(NorderioCoreLocationPrivate).GetField("SignificantLocationChangeTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Core);
                Assert.Equal(240000, timer.Interval);
                await Task.Delay(500);
                Assert.True(Core.InTrip);
            }
            finally
            {
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public async Task FixesLeftWithoutATripBecomeAClosedTripWhenTheDatabaseOpens()
        {
            await SignInAnonymously();
            await TheApp.NoTrip();
            var db = TrackingDatabase.Instance;
            // As after a logout: no trips, no fixes. Then the fixes of a trip whose record was never written and, half an
            // hour later, those of a trip that is recorded (still open, so no sync uploads it), with the phone's motion
            // samples in its folder.
            db.CleanUpAllData();
            List<GpsPosition> Fixes(DateTime from) => Enumerable.Range(0, 20).Select(i => new GpsPosition
            {
                Timestamp = from.AddSeconds(3 * i).Ticks, Latitude = 51.5 + 0.0005 * i, Longitude = -0.12, SpeedKph = 60, TripOdo = 55 * i,
            }).ToList();
            var start = DateTime.UtcNow.AddMinutes(-60);
            db.InsertTripData(Fixes(start));
            // A trip ends just after its last fix.
            var end = start.AddSeconds(3 * 19).AddTicks(1);
            var later = start.AddMinutes(30);
            var recorded = db.StartTrip(later, AutoStartReason.Manual);
            db.InsertTripData(Fixes(later));
            db.InsertTripHandsetData(recorded.TripId, new List<HandsetSensorData> { new HandsetSensorData { Timestamp = later.Ticks } });
            var folders = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Assert.True(await TheApp.Eventually(() => db.GetHandsetSensorDataByTripId(recorded.TripId).Result.Count == 1));

            // The app starts again: the database opens.
            Activator.CreateInstance(typeof(TrackingDatabase), nonPublic: true);

            TripOverview Recovered() => db.GetAllTrips().FirstOrDefault(t => t.StartTime.Ticks == start.Ticks && t.EndTime.Ticks == end.Ticks);
            try
            {
                Assert.True(await TheApp.Eventually(() => Recovered() != null));
                Assert.Equal(1.045, Recovered().DistanceKm, 3);
                // Its id is new, not that of a folder of motion samples begun later.
                Assert.False(Directory.Exists(Path.Combine(folders, "TripData-" + Recovered().TripId)));
                // Only the run without a trip was rebuilt, once.
                Assert.False(await TheApp.Eventually(() => db.GetAllTrips().Count() > 2, 2));
            }
            finally
            {
                db.DeleteTripGpsPointsByDate(start, later.AddMinutes(1));
                db.DeleteTripById(recorded.TripId);
                db.DeleteTripSensorDataById(recorded.TripId);
                if (Recovered() != null)
                    db.DeleteTripById(Recovered().TripId);
            }
        }
    }
}
