using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.Services;
using PortalServer;
using Xamarin.Forms;
using ZensaRen.Droid;

namespace LorroLio.Tests
{
    /// <summary>
    /// The app as Android starts it (MainActivity on the Android stand-in), pointed at the portal stand-in
    /// run in process on a free loopback port (UDP on the app's port 8800). Started once for the whole run.
    /// </summary>
    static class TheApp
    {
        static Task started;

        public static PortalHost Server { get; private set; }

        public static Task StartAsync()
        {
            lock (typeof(TheApp))
                return started ??= Start();
        }

        static async Task Start()
        {
            Server = Portal.Start(0, 8800);
            Settings.ServerAddress = Server.Address;
            await Phone.StartLauncherActivity(typeof(MainActivity).Assembly);
            Idle();
            FirstPage = CurrentPage;
        }

        /// <summary>The page the app showed once started.</summary>
        public static Page FirstPage { get; private set; }

        /// <summary>Registers as an anonymous client with an activation code the portal accepts, unless signed in.</summary>
        public static void SignIn()
        {
            if (!DorvaTia.Instance.IsAuthenticated)
                Xunit.Assert.True(DorvaTia.Instance.RegisterAnonymousClient("Test", "Driver", "driver@example.test", "LORRO-2024", out var error), error);
        }

        /// <summary>A finished trip stored as the core stores one, begun 3 hours ago, alone in an emptied database (a trip
        /// ends with the last fix after its start, so the fixes earlier tests left would join it): 50 fixes a second apart
        /// heading east at a steady 57.6 km/h (under the portal's rail speed), 0.78 km.</summary>
        public static async Task<TripOverview> RecordTrip()
        {
            await NoTrip();
            var db = TrackingDatabase.Instance;
            db.CleanUpAllData();
            var start = DateTime.UtcNow.AddHours(-3);
            var trip = db.StartTrip(start, AutoStartReason.Manual);
            var fixes = Enumerable.Range(0, 50).Select(i => new GpsPosition
            {
                Timestamp = start.AddSeconds(i).Ticks,
                Latitude = 51.5,
                Longitude = -0.1 + i * 16 / (111320 * Math.Cos(51.5 * Math.PI / 180)),
                TripOdo = i * 16,
                SpeedKph = 57.6,
                Heading = 90,
                AccuracyMeters = 5,
            }).ToList();
            db.InsertTripData(fixes);
            db.CompleteTrip(trip, start.AddSeconds(51), 0.78, AutoStopReason.Manual);
            return db.GetTripById(trip.TripId);
        }

        /// <summary>Ends any trip or start attempt through the core's own stop (GPS off, inactivity timer stopped) and lifts the
        /// hold a manual stop puts on auto-start.</summary>
        public static async Task NoTrip()
        {
            await Phone.RunOnMainThread(() =>
            {
                NorderioCoreLocationPrivate.Instance.StopTrip();
                NorderioCoreLocationPrivate.Instance.ResetManualStopTrip();
            });
            Idle();
        }

        /// <summary>Waits until the main thread has run what was queued.</summary>
        public static void Idle() => Phone.WaitForIdle(TimeSpan.FromSeconds(20));

        /// <summary>Reads on the main thread, where the app's pages change.</summary>
        public static T OnMain<T>(Func<T> read) => Phone.RunOnMainThread(read).Result;

        /// <summary>The page on top of the app's navigation.</summary>
        public static Page CurrentPage
        {
            get
            {
                var page = Application.Current.MainPage;
                while (true)
                {
                    if (page is MasterDetailPage md)
                        page = md.IsPresented ? md.Master : md.Detail;
                    else if (page is NavigationPage nav)
                        page = nav.CurrentPage;
                    else
                        return page;
                }
            }
        }

        /// <summary>Waits up to the timeout for a UDP message to the portal (after the first <paramref name="skip"/>).</summary>
        public static Task<bool> Sent(Func<string, bool> match, int skip = 0, double seconds = 20) =>
            Eventually(() => Server.State.UdpMessages.Skip(skip).Any(match), seconds);

        /// <summary>Waits up to the timeout for the condition, letting the app's threads run.</summary>
        public static async Task<bool> Eventually(Func<bool> condition, double seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                await Task.Delay(50);
            }
            return true;
        }
    }
}
