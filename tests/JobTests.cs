/*
 * Drives the app as a user and as the system would, then checks the outcome against the in-process
 * portal's state in TheApp.Server.State. PageJobTests starts each test on the home page (or signed
 * out) and opens pages through their home tiles with Open. Its finally block returns through
 * BackHome, so the next test again finds the home page at the root. SyncedTrip records a trip and
 * syncs it; Row and WebPage read what a page shows. CoreJobTests calls the core, the sync
 * triggers, and the registration and settings paths directly, restoring what it changes in its
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Android.Host;
using Firebase.Iid;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.Services;
using LorroLio.UI;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;
using Xunit;
using ZensaRen.Droid;

namespace LorroLio.Tests
{
    /// <summary>The pages' jobs (issue 14), tapped through as the user reaches them from the home page.</summary>
    public class PageJobTests
    {
        [Fact]
        public async Task RegisteringWithoutACodeReachesHomeAsAnAnonymousClientOfThePortal()
        {
            await UiTests.SignedOut();
            await UiTests.Tap(TheApp.CurrentPage, "Register without a code");
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is InitialSetupPage));
            var setup = TheApp.CurrentPage;
            // UI elements are read inside TheApp.OnMain. The test polls until Continue becomes
            // enabled, because tapping a disabled button would not advance the setup.
            Assert.True(await TheApp.Eventually(() => TheApp.OnMain(() => UiTests.Under(setup).OfType<Button>().Single(b => b.Text == "Continue").IsEnabled)));
            await UiTests.Tap(setup, "Continue");
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is EngineeringMainPage));
            // The portal's record for the stored client id must be anonymous; if no record exists,
            // the null makes the assertion fail.
            Assert.True(TheApp.Server.State.FindClient(Settings.AuthClientId)?.IsAnon);
        }

        [Fact]
        public async Task RecordedTripIsListedItsDetailShowsThePortalsScorePageAndItsNewTypeReachesThePortal()
        {
            await UiTests.Home();
            // The test needs a trip the portal has already scored, so the detail page's web view
            // has a score to show.
            var trip = await SyncedTrip();
            try
            {
                var list = await Open<TripListPage>("Trips");
                // The list row must show the trip's distance. The list may fill after the page
                // appears, so the check is polled.
                Assert.True(await TheApp.Eventually(() => Row(list, trip).Contains("0.78 km")));

                await Phone.RunOnMainThread(() =>
                {
                    var view = UiTests.Under(list).OfType<ListView>().Single();
                    var cell = view.TemplatedItems.First(c => ((TripOverview)c.BindingContext).TripId == trip.TripId);
                    // Raising the tap on the cell bound to this trip, at that cell's own index,
                    // opens the same detail a user's tap would.
                    view.NotifyRowTapped(view.TemplatedItems.IndexOf(cell), cell);
                });
                Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is TripDetailPage));
                var detail = TheApp.CurrentPage;
                var page = await WebPage(detail);
                Assert.Contains("Trip score", page);
                Assert.Contains("0.78 km", page);

                // Tapping Passenger and then Public Transport sets the trip's type and mode. The
                // row checked after popping back shows both.
                await UiTests.Tap(detail, "Passenger");
                await UiTests.Tap(detail, "Public Transport");
                await Phone.RunOnMainThread(() => detail.Navigation.PopAsync());
                Assert.True(await TheApp.Eventually(() => Row(list, trip).Contains(" | Passenger | Public Transport")));

                // A forced sync carries the new type and mode to the portal, which stores the mode
                // as PublicTransport, without the space.
                await TripManagement.PerformServerComms(true, "test");
                var stored = TheApp.Server.State.Trips.Single(t => t.TripId == trip.TripId);
                Assert.Equal(("Passenger", "PublicTransport"), (stored.Type, stored.Mode));
            }
            finally
            {
                await BackHome();
            }
        }

        [Fact]
        public async Task TripListShowsTheNoTripsLabelOnlyWhileThereAreNoTrips()
        {
            await UiTests.Home();
            await TheApp.NoTrip();
            // Trips are cleared after NoTrip has ended any open trip, so the list starts empty and
            // the "No Trips Recorded" label must show.
            TrackingDatabase.Instance.CleanUpAllData();
            try
            {
                var list = await Open<TripListPage>("Trips");
                bool NoTrips() => TheApp.OnMain(() => UiTests.Under(list).OfType<Label>().Single(l => l.Text == "No Trips Recorded").IsVisible);
                Assert.True(await TheApp.Eventually(NoTrips));

                // A trip recorded while the list is away, then the list shows again (as when the app comes back to it).
                var trip = await TheApp.RecordTrip();
                // Disappearing then appearing is what makes the list reload. Without that cycle,
                // the new trip would not reach the open list.
                await Phone.RunOnMainThread(() => { list.SendDisappearing(); list.SendAppearing(); });
                Assert.True(await TheApp.Eventually(() => Row(list, trip) != "" && !NoTrips()));

                // The trip goes while its detail is open: back on the list, it is gone.
                await Phone.RunOnMainThread(() =>
                {
                    var view = UiTests.Under(list).OfType<ListView>().Single();
                    // The only trip is at index 0, so tapping the first templated item opens its
                    // detail.
                    view.NotifyRowTapped(0, view.TemplatedItems.First());
                });
                Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is TripDetailPage));
                // The data is deleted while the detail page is on top. Only the return to the list
                // can reveal the change.
                TrackingDatabase.Instance.CleanUpAllData();
                await Phone.RunOnMainThread(() => TheApp.CurrentPage.Navigation.PopAsync());
                // Both checks must hold together: the row is gone and the label is visible again.
                Assert.True(await TheApp.Eventually(() => Row(list, trip) == "" && NoTrips()));
            }
            finally
            {
                await BackHome();
            }
        }

        [Fact]
        public async Task AchievementsShowThePortalsLadderWithTheStepReachedNotFaded()
        {
            await UiTests.Home();
            // One synced trip is enough to reach the "1 trips" step of the portal's ladder.
            await SyncedTrip();
            try
            {
                var page = await Open<AchievementsListPage>("Achievements");
                // Each tile: the achievement's image, faint until reached, over its message.
                var tiles = TheApp.OnMain(() => UiTests.Under(page).OfType<StackLayout>()
                    .Where(s => s.Children.Count == 2 && s.Children[0] is Image && s.Children[1] is Label)
                    .ToDictionary(s => ((Label)s.Children[1]).Text, s => s.Children[0].Opacity));
                Assert.Equal(9, tiles.Count);
                // A reached step has full opacity (1). An unreached step such as 1000 km is faded
                // below 0.5.
                Assert.Equal(1, tiles["1 trips"]);
                Assert.True(tiles["1000 km driven"] < 0.5);
            }
            finally
            {
                await BackHome();
            }
        }

        [Fact]
        public async Task FeedbackShowsThePortalsPageForThisClientWithTheRecordedTrip()
        {
            await UiTests.Home();
            var trip = await SyncedTrip();
            try
            {
                var page = await WebPage(await Open<FeedbackPage>("Feedback"));
                Assert.Contains("Driving feedback", page);
                // The portal's feedback page lists the trip under its start time in the "u" format
                // (yyyy-MM-dd HH:mm:ssZ). The distance is shown to one decimal here, 0.8 km,
                // against 0.78 km in the app's list.
                Assert.Contains($"<th>{trip.StartTime:u}</th><td>0.8 km, None, score 100%</td>", page);
            }
            finally
            {
                await BackHome();
            }
        }

        [Fact]
        public async Task SendDiagnosticsInSettingsUploadsTheAppsLog()
        {
            await UiTests.Home();
            // The count is taken before the tap, so exactly one new log entry shows that this
            // upload happened.
            var logs = TheApp.Server.State.FindClient(Settings.AuthClientId).Logs;
            int before = logs.Count;
            try
            {
                var settings = await Open<SettingsPage>("Settings");
                await UiTests.Select<TextCell>(settings, c => c.Text == "Send Diagnostics");
                // The alert text must match the app's alert exactly as written.
                await UiTests.Alert("Diagnsotics Sent");
                // Answering the alert lets the page continue after the upload.
                Phone.AnswerAlert(true);
                Assert.True(await TheApp.Eventually(() => logs.Count == before + 1));
                // The uploaded log must include the app's own log lines, such as the one naming
                // CallWebserviceJson.
                Assert.Contains("CallWebserviceJson Method", logs.Last());
            }
            finally
            {
                await BackHome();
            }
        }

        /// <summary>A trip recorded and synced: uploaded and scored by the portal.</summary>
        static async Task<TripOverview> SyncedTrip()
        {
            // The trip is recorded and then synced with a forced sync.
            var trip = await TheApp.RecordTrip();
            await TripManagement.PerformServerComms(true, "test");
            // The trip is read again from the database so callers get the overview as the sync
            // left it, not the copy from before the upload.
            return TrackingDatabase.Instance.GetTripById(trip.TripId);
        }

        /// <summary>The texts of the trip's row in the list, on one line.</summary>
        static string Row(Page list, TripOverview trip) => TheApp.OnMain(() =>
        {
            // Only ViewCells whose bound TripOverview has this trip's id count. Labels are joined
            // with spaces, so callers match on substrings such as " | Passenger".
            var cell = UiTests.Under(list).OfType<ListView>().Single().TemplatedItems.OfType<ViewCell>()
                .FirstOrDefault(c => ((TripOverview)c.BindingContext).TripId == trip.TripId);
            // An empty string means the trip has no row, and callers test for that.
            return cell == null ? "" : string.Join(" ", UiTests.Under(cell.View).OfType<Label>().Select(l => l.Text));
        });

        /// <summary>The page of the page's web view, fetched from its URL as the phone's web view does.</summary>
        static async Task<string> WebPage(Page page)
        {
            WebView web = null;
            // The assignment inside the polled lambda keeps the WebView it finds, because the page
            // may add it after appearing.
            Assert.True(await TheApp.Eventually(() => (web = TheApp.OnMain(() => UiTests.Under(page).OfType<WebView>().FirstOrDefault())) != null));
            using (var http = new HttpClient())
                return await http.GetStringAsync(((UrlWebViewSource)web.Source).Url);
        }

        /// <summary>The page the home page's tile opens.</summary>
        static async Task<Page> Open<T>(string tile)
        {
            // The tile is tapped on the current page, so callers must be on the home page, as
            // UiTests.Home and BackHome ensure.
            await UiTests.Tap(TheApp.CurrentPage, tile);
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is T));
            return TheApp.CurrentPage;
        }

        /// <summary>Back on the home page.</summary>
        static async Task BackHome()
        {
            // Popping to the root without animation, then calling Idle, leaves the home page on
            // top before the next test starts.
            await Phone.RunOnMainThread(() => TheApp.CurrentPage.Navigation.PopToRootAsync(false));
            TheApp.Idle();
        }
    }

    /// <summary>The core's and the Android app's jobs (issue 14) that no page shows.</summary>
    public class CoreJobTests
    {
        static NorderioCoreLocationPrivate Core => NorderioCoreLocationPrivate.Instance;

        [Fact]
        public async Task PhoneMotionAsTheSpeedRisesAtOneHeadingGivesTheHandsetOrientation()
        {
            // Arrange prepares the app and phone as AndroidAppTests does for its own tests.
            await AndroidAppTests.Arrange();
            try
            {
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                var trip = Core.CurrentTrip;
                // Flat in the car (gravity on the phone's z): at a steady 36 km/h gravity alone, then a push
                // forwards (on the phone's x) as the speed rises to 43 km/h, heading east throughout.
                double lon = -0.12;
                // The speed argument is in m/s: 10 is 36 km/h and 12 is about 43 km/h. A heading
                // of 90 means east.
                await Phone.FeedLocation(51.5, lon, 10, 90);
                for (int i = 0; i < 18; i++)
                {
                    for (int s = 0; s < 10; s++)
                        await Phone.FeedAccelerometer(0, 0, 9.81f);
                    await Phone.FeedLocation(51.5, lon += 0.0002, 10, 90);
                    // The forward push cycles through 2, 2.5 and 3 on x as s % 3 takes 0, 1 and 2,
                    // with gravity still on z.
                    for (int s = 0; s < 10; s++)
                        await Phone.FeedAccelerometer(2 + s % 3 * 0.5f, 0, 9.81f);
                    await Phone.FeedLocation(51.5, lon += 0.0002, 12, 90);
                }
                // Finding the orientation is recorded as a stored fix carrying the key
                // HandsetOrientationFound.
                Assert.Contains(TrackingDatabase.Instance.GetTripGpsPointsByDate(trip.StartTime, DateTime.UtcNow), f => f.Key == "HandsetOrientationFound");
            }
            finally
            {
                // Resetting the orientation keeps later tests from starting with one already
                // found.
                HandsetSensorDataManager.Instance.ResetOrientation();
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public async Task LongStraightFastTripIsFoundToBeRailEndedAndReported()
        {
            await AndroidAppTests.Arrange();
            // The UDP count taken now lets Sent look only at messages that come after it.
            int udp = TheApp.Server.State.UdpMessages.Count;
            try
            {
                await Phone.RunOnMainThread(() => NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual));
                var trip = Core.CurrentTrip;
                // 108 km/h due east: the 61 fixes after the first are stored once more than 60 are buffered.
                double lon = -0.12;
                for (int i = 0; i < 62; i++)
                    await Phone.FeedLocation(51.5, lon += 0.0005, 30, 90);
                // The check comes once a trip has run two minutes: this one began two minutes earlier.
                Core.startedAt = Core.startedAt.AddSeconds(-121);
                Assert.True(await TheApp.Eventually(() => !Core.InTrip, 10));
                Assert.Equal(AutoStopReason.RailTripDetected, TrackingDatabase.Instance.GetTripById(trip.TripId).StopReason);
                // The stop must also reach the portal as a UDP message naming RailTripDetected.
                Assert.True(await TheApp.Sent(m => m.Contains("RailTripDetected"), udp));
            }
            finally
            {
                await TheApp.NoTrip();
            }
        }

        [Fact]
        public async Task ASyncThatFailsOnRestoredConnectivityOrInAJobLeavesItsTimeForTheNextTriggerToRetry()
        {
            await TheApp.StartAsync();
            TheApp.SignIn();
            var address = Settings.ServerAddress;
            var last = Settings.LastServerComms;
            // The private static flag shows whether a sync is running. The test waits until none
            // is, so its own triggers are not skipped as already busy.
            var syncing = typeof(TripManagement).GetField("ServerCommsInProgress", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True(await TheApp.Eventually(() => !(bool)syncing.GetValue(null)));
            // Nothing listens there: the portal can't be reached.
            Settings.ServerAddress = "http://127.0.0.1:9";
            try
            {
                // The network comes back, as Android tells it on the main thread, two hours after the last sync.
                Settings.LastServerComms = DateTime.UtcNow.AddHours(-2);
                // The handler behind the library's ConnectivityChanged event is read and called
                // directly, as Android would raise it.
                var changed = (ConnectivityChangedEventHandler)typeof(ConnectivityImplementation)
                    .GetField("ConnectivityChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CrossConnectivity.Current);
                var handled = Phone.RunOnMainThread(() => changed(CrossConnectivity.Current, new ConnectivityChangedEventArgs { IsConnected = true }));
                // WhenAny returns whichever task ends first. Asserting that it is the handler
                // shows the main-thread handler finished within 20 s instead of hanging on the
                // unreachable address.
                Assert.Same(handled, await Task.WhenAny(handled, Task.Delay(TimeSpan.FromSeconds(20))));
                Assert.True(await TheApp.Eventually(() => !(bool)syncing.GetValue(null)));
                TheApp.Idle();
                // The failed sync leaves LastServerComms at DateTime.MinValue, so the next trigger
                // sees a sync as due.
                Assert.Equal(DateTime.MinValue, Settings.LastServerComms);

                Settings.LastServerComms = DateTime.UtcNow.AddHours(-2);
                // The same rule is checked for the sync started by the scheduled job with id 1002.
                Assert.True(Phone.RunJob(1002));
                TheApp.Idle();
                Assert.True(await TheApp.Eventually(() => !(bool)syncing.GetValue(null)));
                TheApp.Idle();
                Assert.Equal(DateTime.MinValue, Settings.LastServerComms);
            }
            finally
            {
                Settings.ServerAddress = address;
                Settings.LastServerComms = last;
            }
        }

        [Fact]
        public async Task PushTokenIsStoredAtStartAndSentToThePortal()
        {
            await TheApp.StartAsync();
            TheApp.SignIn();
            // The token is the one Firebase gives for the app's FCM identifier with the scope
            // "FCM". The app must have stored that same value at start.
            var token = FirebaseInstanceId.Instance.GetToken(AppStartup.FcmIdentifier, "FCM");
            Assert.True(await TheApp.Eventually(() => Settings.PushDeviceToken == token));
            var client = TheApp.Server.State.FindClient(Settings.AuthClientId);
            // Only what this sync brings counts.
            client.PushToken = null;
            await TripManagement.PerformServerComms(true, "test");
            Assert.Equal(token, client.PushToken);
        }

        [Fact]
        public async Task PolicyRegistrationWantsARealPolicyAndThePortalsOneTimePassword()
        {
            await TheApp.StartAsync();
            TheApp.SignIn();
            var app = DorvaTia.Instance;
            // The client's id and secret are saved, because a successful registration switches the
            // app to the new client.
            var (id, secret) = (app.ClientId, app.ClientSecret);
            var newId = Guid.NewGuid();
            const string policy = "POL-7731";
            try
            {
                // A policy that is only whitespace is refused with a message, before any one-time
                // password exists.
                Assert.False(app.CheckPolicyAndGenerateOtp(newId, " ", out var refusal));
                Assert.False(string.IsNullOrEmpty(refusal));
                // A real policy makes the portal generate a one-time password for this client id
                // and policy.
                Assert.True(app.CheckPolicyAndGenerateOtp(newId, policy, out var error), error);

                // A wrong password is refused with a message and leaves the registration undone.
                Assert.False(app.RegisterClientWithPolicyAndOtp(newId, policy, "wrong", "", out refusal));
                Assert.False(string.IsNullOrEmpty(refusal));
                // The portal's own password for this id and policy completes the registration.
                Assert.True(app.RegisterClientWithPolicyAndOtp(newId, policy, TheApp.Server.State.Otp(newId.ToString(), policy), "", out error), error);
                // The new client id is stored, and the portal records the policy against that
                // client.
                Assert.Equal(newId.ToString(), Settings.AuthClientId);
                Assert.Equal(policy, TheApp.Server.State.FindClient(Settings.AuthClientId).PolicyReference);
            }
            finally
            {
                // The original id and secret are put back and saved so later tests act as the
                // usual client.
                app.ClientId = id;
                app.ClientSecret = secret;
                app.SaveSettings();
            }
        }

        [Fact]
        public async Task RemoteSettingsApplyOnlyToTheClientTheyName()
        {
            await TheApp.StartAsync();
            TheApp.SignIn();
            bool imperial = Settings.UseImperialSpeedUnit;
            // The current settings are round-tripped through JSON into a dictionary, so only the
            // flipped unit and the DeviceId differ from what the app holds.
            var remote = JsonConvert.DeserializeObject<Dictionary<string, string>>(Settings.CurrentSettingsAsJson());
            remote["UseImperialSpeedUnit"] = (!imperial).ToString();
            try
            {
                // A settings blob naming another device must change nothing.
                remote["DeviceId"] = Guid.NewGuid().ToString();
                Settings.SetCurrentSettingsAsJson(JsonConvert.SerializeObject(remote));
                Assert.Equal(imperial, Settings.UseImperialSpeedUnit);

                // The same blob naming this client's id is applied, and the unit flips.
                remote["DeviceId"] = Settings.AuthClientId;
                Settings.SetCurrentSettingsAsJson(JsonConvert.SerializeObject(remote));
                Assert.Equal(!imperial, Settings.UseImperialSpeedUnit);
            }
            finally
            {
                // The unit is restored directly, since a blob carrying the old value would be
                // needed to undo it through SetCurrentSettingsAsJson.
                Settings.UseImperialSpeedUnit = imperial;
            }
        }
    }
}
