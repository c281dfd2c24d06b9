/*
 * Exercises the app's client calls against the in-process portal: activation-code checks and
 * anonymous registration, a trip upload with its score and device totals, and a heartbeat UDP
 * message. Each test first awaits TheApp.StartAsync, which starts the app and portal once for the
 * whole run. Sign-in, Settings and the database are therefore shared between tests, and each test
 * sets up what it needs through SignIn or RecordTrip rather than assuming a fresh app.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.Services;
using PortalServer;
using Xunit;

namespace LorroLio.Tests
{
    /// <summary>The app's server calls (DorvaTia, TripManagement) against the portal stand-in.</summary>
    public class PortalTests
    {
        [Fact]
        public async Task ActivationCodeIsCheckedAndRegistrationSignsIn()
        {
            await TheApp.StartAsync();
            // A refused code must also come with a non-empty explanation, not just false.
            Assert.False(DorvaTia.Instance.CheckAppActivationCode("NOT-A-CODE", out var refusal));
            Assert.False(string.IsNullOrEmpty(refusal));
            Assert.True(DorvaTia.Instance.CheckAppActivationCode("LORRO-2024", out var error), error);

            // A new registration after a logout: the UDP message of each names the client it was for.
            TheApp.SignIn();
            // The old client id and the current UDP message count are taken before logout, so the
            // checks below only look at messages sent after this point.
            var old = Settings.AuthClientId;
            var udpBefore = TheApp.Server.State.UdpMessages.Count;
            DorvaTia.Instance.Logout();
            Assert.True(DorvaTia.Instance.RegisterAnonymousClient("Test", "Driver", "driver@example.test", "LORRO-2024", out error), error);
            Assert.True(DorvaTia.Instance.IsAuthenticated);
            var client = Settings.AuthClientId;
            Assert.NotEqual(old, client);
            Assert.NotNull(TheApp.Server.State.FindClient(client));
            // UDP messages reach the portal asynchronously, so Sent polls for up to 20 seconds
            // past the first udpBefore messages.
            Assert.True(await TheApp.Sent(m => m.Contains("Logout") && m.Contains(old), udpBefore));
            Assert.True(await TheApp.Sent(m => m.Contains("RegisterClient") && m.Contains(client), udpBefore));
        }

        [Fact]
        public async Task RecordedTripIsUploadedThenScoredWithTotals()
        {
            await TheApp.StartAsync();
            TheApp.SignIn();
            var db = TrackingDatabase.Instance;
            var trip = await TheApp.RecordTrip();

            // One sync uploads the trip and then stores its score, on a phone whose locale writes decimal commas.
            var culture = CultureInfo.CurrentCulture;
            // The culture is restored in finally so the German formatting cannot leak into later
            // tests, even if the sync throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                await TripManagement.PerformServerComms(true, "test");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Contains(TheApp.Server.State.Trips, t => t.TripId == trip.TripId);
            var scored = db.GetTripById(trip.TripId);
            Assert.True(scored.Uploaded);
            Assert.Equal(TripOverview.ServerStatus.None, scored.Status);
            Assert.Equal(100, scored.CombinedScore);
            Assert.False(string.IsNullOrEmpty(scored.StartRevGeo));
            // These are at least rather than equal because the client may already have other valid
            // trips on the portal from earlier tests; RecordTrip's trip alone is 0.78 km.
            Assert.True(Settings.DeviceStatsTotalValidTripCount >= 1);
            Assert.True(Settings.DeviceStatsTotalValidDistanceKm >= 0.7);
            // The device totals must match what the portal's own rules give for this client's
            // valid trips, to 2 decimals for distance and 1 for minutes.
            var totals = TripRules.Totals(TheApp.Server.State.Trips.Where(t => t.ClientId == DorvaTia.Instance.ClientId && TripRules.IsValid(t)).ToList());
            Assert.Equal(totals.DistanceKm, Settings.DeviceStatsTotalValidDistanceKm, 2);
            Assert.Equal(totals.Minutes, Settings.DeviceStatsTotalValidDurationMinutes, 1);
        }

        [Fact]
        public async Task UdpMessageIsAnsweredOk()
        {
            await TheApp.StartAsync();
            var payload = new Dictionary<string, string> { { "TripsToUpload", "0" } };
            // True means the portal answered the heartbeat.
            Assert.True(await DorvaTia.SendUdpMessageToBackendTask(DorvaTia.UdpMessageType.Heartbeat, payload));
        }
    }
}
