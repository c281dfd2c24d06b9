/*
 * Does the Android start-up work the main activity requests once. It stores settings such as the
 * lab flag, app name, device name and package version, and starts push registration when Google
 * Play Services is present. It then requests location permission, warns when GPS is off, starts
 * and binds the location service, schedules the TestJobService jobs, and hands the trip-start and
 * beacon-found handlers to the core location object. A sync is attempted whenever connectivity
 * returns, and the static TryServerComms gives the job service the same kind of throttled sync.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Bluetooth;
using Android.Content;
using Android.Gms.Common;
using Android.Locations;
using Android.Net;
using Android.Runtime;
using LorroLio;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.Resources;
using LorroLio.Services;
using ZensaRen.Droid.Services;
using Java.Lang;
using JobScheduler;
using Mindscape.Raygun4Net;
using Mindscape.Raygun4Net.Messages;
using Plugin.Connectivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Serilog;
using Xamarin.Forms;
using Application = Android.App.Application;

namespace ZensaRen.Droid
{
    public class AppStartup
    {
        /// <summary>
        /// Set in MainActivityOnCreate and read only there, to decide whether to start push
        /// registration.
        /// </summary>
        private bool _isGooglePlayServicesInstalled;
        /// <summary>
        /// Holds the fcMessagingId passed to MainActivityOnCreate, and stays empty until that
        /// method runs.
        /// </summary>
        public static string FcmIdentifier = "";

        /// <summary>
        /// Created in MainActivityOnCreate before StartLocationService binds with it. LocService
        /// and the bind call both dereference it, so both need that method to have run first.
        /// </summary>
        protected static LocationServiceConnection locationServiceConnection;

        /// <summary>
        /// Throws while the connection's Binder is null. Binding starts on a background task in
        /// StartLocationService, so callers early in start-up can hit this.
        /// </summary>
        public static LocationService LocService
        {
            get
            {
                if (locationServiceConnection.Binder == null)
                    throw new System.Exception("Service not bound yet");
                return locationServiceConnection.Binder.Service;
            }
        }

        public AppStartup()
        {

        }

        
        /// <summary>
        /// The empty delegate means raising the event never needs a null check, even when nothing
        /// has subscribed.
        /// </summary>
        public event EventHandler<ServiceConnectedEventArgs> LocationServiceConnected = delegate { };

        #region Localization functions

        /// <summary>
        ///     Determines the current culture info of the device and
        ///     sets it to the Norderio Core Resources for use throughout the app.
        /// </summary>
        /// <returns></returns>
        public CultureInfo SetCulture()
        {
            // The culture comes from the platform's registered ILocalize, and the same culture is
            // passed back through SetLocale after the resources take it.
            var ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();

            // set to norderio .NET core library for this and future calls 
            NorderioCoreResources.Culture = ci;
            DependencyService.Get<ILocalize>().SetLocale(ci);

            return ci;
        }

        #endregion

        //Only run once, called in our "MainActivity"
        public async void MainActivityOnCreate(Context context, Activity activity,
            string crittercismId, string fcMessagingId, string appName,
            int appIcon, EventHandler<TripStartingEventArgs> tripStartIntercept,
            EventHandler<IBeaconFoundEventArgs> beaconFoundIntercept)
        {
            //Is the App being tested for Google Play Store approval
            string testLabSetting =
                Android.Provider.Settings.System.GetString(context.ContentResolver, "firebase.test.lab");
            // Only the exact string "true" sets the flag; null or any other value leaves LabApp as
            // it was stored.
            if (testLabSetting == "true")
            {
                Settings.LabApp = true;
            }

            Settings.AppName = appName;
            Settings.AppIconSmall = appIcon;

            FcmIdentifier = fcMessagingId;

            // The client id is attached to crash reports only when one is stored.
            if (!string.IsNullOrEmpty(Settings.AuthClientId))
            {
                RaygunClient.Current.UserInfo = new RaygunIdentifierMessage(Settings.AuthClientId);
            }

            // Any exception here, including a null default adapter on a device without Bluetooth,
            // leaves the device name as "Unknown".
            try
            {
                var myDevice = BluetoothAdapter.DefaultAdapter;
                Settings.DeviceName = myDevice.Name;
            }
            catch (System.Exception)
            {
                Settings.DeviceName = "Unknown";
            }

            //Version info
            var version = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;

            //Build info
            var build = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;

            //String to store package name, version and build info
            var myversion = context.PackageManager.GetPackageInfo(context.PackageName, 0).PackageName + "-" + version +
                            " (" + build + ")";

            // The stored format is package-version (build); for example, package com.example.app
            // at version 2.1 build 34 gives "com.example.app-2.1 (34)".
            Settings.AppVersion = myversion;

            _isGooglePlayServicesInstalled = TestIfGooglePlayServicesIsInstalled(context, activity);

            if (_isGooglePlayServicesInstalled)
            {
                // Runs only when Play Services is available, and the service start itself happens
                // on a thread-pool task.
                Task.Factory.StartNew(() =>
                {
                    var intent = new Intent(context, typeof(RegistrationIntentService));
                    Android.App.Application.Context.StartService(intent);
                });
            }

            // This is the first await of an async void method, so the caller's OnCreate carries on
            // from here. Everything below, including the service start and job scheduling, runs
            // later when the await resumes.
            try
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                if (status != PermissionStatus.Granted)
                {
                    Log.Verbose("LocationPermissionStatus Reqesting: " + status);
                    // The rationale check only logs; the permission request below is made either
                    // way.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        Log.Verbose("LocationPermissionStatus AfterRequesting: " + status);
                    }

                    // If the result lacks the Location key, status keeps the value from the first
                    // check.
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                    //Best practice to always check that the key exists
                    if (results.ContainsKey(Permission.Location))
                        status = results[Permission.Location];
                }
                Log.Verbose("LocationPermissionStatus: " + status);

                if (status == PermissionStatus.Granted)
                {
                }
                else if (status != PermissionStatus.Unknown)
                {
                }
            }
            catch (System.Exception ex)
            {
                // A permission failure is only logged, and start-up continues with the steps
                // below.
                Log.Error(ex, "Error with Permission");
            }

            // This runs whatever the permission outcome, and it only warns without stopping the
            // later steps.
            CheckLocationServicesEnabled(context);


            // The connection must exist before StartLocationService, whose bind call passes this
            // object.
            locationServiceConnection = new LocationServiceConnection(null);
            // Re-raises the connection's event as LocationServiceConnected with the same args, so
            // subscribers of this class learn when the location service is bound.
            locationServiceConnection.ServiceConnected +=
                (sender, e) =>
                {
                    var locationBinder = (LocationServiceBinder)e.Binder;
                    // raise our cross-droid event and pass on the original event args
                    LocationServiceConnected(this, e);
                };
            LocationServiceConnected += (sender, e) =>
            {
            };

            // Starting and binding happen on a background task, so the service may not be bound
            // yet when the jobs are scheduled on the next line.
            StartLocationService();
            StartBackgroundDataRefreshService(context);

            // Each handler is registered only when the caller supplies one.
            if (tripStartIntercept != null)
            {
                // register the calling class (most likely the MainActivity) to recieve trip start notifications
                NorderioCoreLocation
                    .Instance
                    .SetTripStartEventHandler(tripStartIntercept);
            }

            if (beaconFoundIntercept != null)
            {
                // register the calling class (most likely the MainActivity) to recieve beacon found notifications
                NorderioCoreLocation
                    .Instance
                    .SetBeaconFoundEventHandler(beaconFoundIntercept);
            }

            //Fire server comms when we get connectivity again
            CrossConnectivity.Current.ConnectivityChanged += async (sender, args) =>
            {
                // A sync runs only on reconnection and only when the last stored sync is over 10
                // minutes old. With a last sync at 12:00, a reconnect at 12:05 does nothing, while
                // one at 12:11 syncs.
                if (args.IsConnected)
                {
                    //App started background service triggers comms on connection restore
                    if (Settings.LastServerComms.AddMinutes(10) <
                        DateTime.UtcNow)
                    {
                        // Awaited, so the connectivity callback does not block its thread on the sync.
                        // A sync that ran returns true, and one that failed leaves the timestamp at
                        // MinValue so that the next trigger retries.
                        var result = await TripManagement.PerformServerComms(false, "AppStartup-ConnectivityChanged");
                        if (result && Settings.LastServerComms != DateTime.MinValue)
                            Settings.LastServerComms = DateTime.UtcNow;
                    }
                }
            };
        }

        /// <summary>
        /// Returns true only on ConnectionResult.Success. For errors the user can resolve, it logs
        /// the error text and shows the resolution dialog on the given activity with request code
        /// 1000. Every other outcome returns false without a dialog.
        /// </summary>
        private bool TestIfGooglePlayServicesIsInstalled(Context context, Activity activity)
        {
            var queryResult = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(context);
            if (queryResult == ConnectionResult.Success)
            {
                Log.Verbose("Norderio", "Google Play Services is installed on this device.");
                return true;
            }
            if (GoogleApiAvailability.Instance.IsUserResolvableError(queryResult))
            {
                var errorString = GoogleApiAvailability.Instance.GetErrorString(queryResult);
                Log.Error("There is a problem with Google Play Services on this device: {0} - {1}", queryResult,
                    errorString);
                var errorDialog = GoogleApiAvailability.Instance.GetErrorDialog(activity, queryResult, 1000);
                errorDialog.Show();
            }
            return false;
        }

        /// <summary>
        /// Allows at most one sync per hour measured from LastServerComms, so with a last sync at
        /// 10:00 any call before 11:00 returns without syncing. Because it is static and async
        /// void, callers such as the job service cannot await it.
        /// </summary>
        public static async void TryServerComms(string source)
        {
            if (Settings.LastServerComms.AddHours(1) < DateTime.UtcNow)
            {
                Log.Verbose("AppStartup-TryServerComms");
                var success = await TripManagement.PerformServerComms(false, source);
                // PerformServerComms returns true whenever a sync ran; one that failed leaves MinValue.
                if (success && Settings.LastServerComms != DateTime.MinValue)
                {
                    Settings.LastServerComms = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Schedules two jobs for TestJobService: id 1001, which also scans for the sensor, with a
        /// period of 60,000 ms, and id 1002 with a period of 3,600,000 ms. Both accept any network
        /// and need neither idle nor charging, and both back off linearly from 60,000 ms.
        /// Scheduling an existing id again replaces that job.
        /// </summary>
        private void StartBackgroundDataRefreshService(Context context)
        {
            ComponentName serviceComponent = new ComponentName(context, Java.Lang.Class.FromType(typeof(TestJobService)));

            Android.App.Job.JobInfo.Builder builder = new Android.App.Job.JobInfo.Builder(1001, serviceComponent);
            builder.SetRequiredNetworkType(NetworkType.Any);
            builder.SetRequiresDeviceIdle(false);
            builder.SetRequiresCharging(false);
            builder.SetBackoffCriteria(60000, BackoffPolicy.Linear);
            builder.SetPeriodic(60000);
            // The result code is only logged; a failed schedule does not stop start-up.
            Android.App.Job.JobScheduler jobScheduler = (Android.App.Job.JobScheduler)context.GetSystemService("jobscheduler");
            int resultCode = jobScheduler.Schedule(builder.Build());
            Log.Verbose("Scheduling job: " + (resultCode == Android.App.Job.JobScheduler.ResultSuccess ? "Success" : "Failure"));
            Android.App.Job.JobInfo.Builder builder2 = new Android.App.Job.JobInfo.Builder(1002, serviceComponent);
            builder2.SetRequiredNetworkType(NetworkType.Any);
            builder2.SetRequiresDeviceIdle(false);
            builder2.SetRequiresCharging(false);
            builder2.SetPeriodic(3600000);
            builder2.SetBackoffCriteria(60000, BackoffPolicy.Linear);
            resultCode = jobScheduler.Schedule(builder2.Build());
            Log.Verbose("Scheduling job: " + (resultCode == Android.App.Job.JobScheduler.ResultSuccess ? "Success" : "Failure"));
        }

        /// <summary>
        /// Starts the service so it keeps running apart from the binding, then binds with
        /// AutoCreate through the shared connection, all on a new task.
        /// </summary>
        public void StartLocationService()
        {
            Log.Verbose($"App - Calling StartService - LOCATION");

            new Task(() =>
            {
                Log.Verbose($"App - Calling StartService - LOCATION");
                // Start our location service
                Android.App.Application.Context.StartService(new Intent(Android.App.Application.Context,
                    typeof (LocationService)));
                var locationServiceIntent = new Intent(Android.App.Application.Context, typeof (LocationService));

                Android.Util.Log.Debug("App", "Calling service binding");

                // Finally, bind to the service
                Application.Context.BindService(locationServiceIntent, locationServiceConnection, Bind.AutoCreate);
            }).Start();
        }

        public static void StopLocationService()
        {
            Android.Util.Log.Debug("App", "StopLocationService");
        }

        /// <summary>
        /// Each provider check has its own try, so an exception leaves that flag false. Only a
        /// disabled GPS provider shows the dialog.
        /// </summary>
        private static void CheckLocationServicesEnabled(Context context)
        {
            var manager = (LocationManager) context.GetSystemService(Context.LocationService);
            var gps_enabled = false;
            var network_enabled = false;
            try
            {
                gps_enabled = manager.IsProviderEnabled(LocationManager.GpsProvider);
            }
            catch (System.Exception)
            {
            }
            try
            {
                network_enabled = manager.IsProviderEnabled(LocationManager.NetworkProvider);
            }
            catch (System.Exception)
            {
            }
            if (!gps_enabled)
            {
                // The dialog is built and shown on the main thread, with the Forms context as its
                // owner.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Console.Write("Device location services off");
                    var dialog = new AlertDialog.Builder(Forms.Context);
                    dialog.SetTitle("Norderio Drive");
                    dialog.SetMessage(
                        "Location services are not enabled, check your device settings to enable Location services & GPS");
                    // The button is added before Create, which builds the dialog from what the
                    // builder holds.
                    AlertDialog alert = null;
                    // The lambda captures the variable alert, so by the time the button is pressed
                    // it refers to the dialog created on the next line.
                    dialog.SetPositiveButton("Ok",
                        (senderAlert, args) => { alert.Dismiss(); });
                    alert = dialog.Create();
                    alert.Show();
                });
            }
        }
    }
}
