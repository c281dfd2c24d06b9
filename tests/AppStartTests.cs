/*
 * Checks app startup on the simulated phone without signing in. The first run must start and bind
 * exactly one LocationService, schedule jobs 1001 and 1002 with linear backoff, and show the
 * activation page. A second test calls the private location-services check by reflection with GPS
 * off and expects an alert titled "Norderio Drive" with an "Ok" button.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Host;
using Android.Locations;
using LorroLio.UI;
using Xunit;
using ZensaRen.Droid;
using ZensaRen.Droid.Services;

namespace LorroLio.Tests
{
    public class AppStartTests
    {
        [Fact]
        public async Task StartShowsActivationPageStartsAndBindsLocationServiceAndSchedulesJobs()
        {
            await TheApp.StartAsync();
            // Single fails if the start created no LocationService or more than one.
            var service = Phone.Services.OfType<LocationService>().Single();
            // AppStartup binds from a task after its awaits, and LocService throws until the binder has come.
            Assert.True(await TheApp.Eventually(() =>
            {
                try { return AppStartup.LocService == service; } catch (Exception) { return false; }
            }));
            // The job ids are sorted before comparing, so the order of scheduling doesn't matter.
            Assert.Equal(new[] { 1001, 1002 }, Phone.Jobs.Select(j => j.Id).OrderBy(i => i));
            Assert.All(Phone.Jobs, j => Assert.Equal(BackoffPolicy.Linear, j.BackoffPolicy));
            Assert.IsType<NonAuthActivationCode>(TheApp.FirstPage);
        }

        [Fact]
        public async Task WithGpsOffTheStartsLocationServicesAlertHasAnOkButton()
        {
            await TheApp.StartAsync();
            await Phone.SetProviderEnabled(LocationManager.GpsProvider, false);
            try
            {
                // The start's check after the permission prompt.
                typeof(AppStartup).GetMethod("CheckLocationServicesEnabled", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { Application.Context });
                // Idle lets the alert posted by the check appear before the last alert is read.
                TheApp.Idle();
                var alert = Phone.Alerts.Last();
                Assert.Equal(("Norderio Drive", "Ok"), (alert.Title, alert.Accept));
                // Answering the alert keeps it from lying over later tests.
                Assert.True(Phone.AnswerAlert(true));
            }
            finally
            {
                await Phone.SetProviderEnabled(LocationManager.GpsProvider, true);
                TheApp.Idle();
            }
        }
    }
}
