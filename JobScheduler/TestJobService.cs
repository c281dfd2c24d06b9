/*
 * Runs the Android jobs that AppStartup schedules against this class with ids 1001 and 1002. Each
 * started job initialises Xamarin.Forms if needed and adds its parameters to a list. Job 1001 also
 * fetches the shared Bluetooth LE handles on first use and starts a scan for the paired sensor.
 * Unless that setup returns early, the job then asks AppStartup.TryServerComms for an
 * hourly-throttled sync and reports itself finished.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Plugin.BLE.Abstractions.Contracts;
using LorroLio;
using LorroLio.Helpers;
using LorroLio.Services;
using Serilog;
using Xamarin.Forms;

namespace JobScheduler
{
    /// <summary>
    /// With this permission, only callers holding BIND_JOB_SERVICE can bind the service, and the
    /// system job scheduler holds it.
    /// </summary>
    [Service(Exported = true, Permission = "android.permission.BIND_JOB_SERVICE")]
    public class TestJobService : JobService

    {
        static string Tag = "SyncService";

        private readonly List<JobParameters> jobParamsMap = new List<JobParameters>();

        private static IAdapter _adapter;
        private static IBluetoothLE _bleDevice;

        public override void OnCreate()
        {
            base.OnCreate();
            Android.Util.Log.Info(Tag, "Service created");
        }

        public override void OnDestroy()
        {
            Android.Util.Log.Info(Tag, "Service destroyed");
            base.OnDestroy();
        }

        /// <summary>
        /// NotSticky keeps the system from recreating the service after it is killed just to
        /// redeliver a start command, since work arrives through OnStartJob.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.NotSticky;
        }

        public override bool OnStartJob(JobParameters args)
        {
            Log.Debug("Background Service-OnStartJob");

            // A job can run when no activity has initialised Forms, and Scanning's
            // DependencyService lookup needs it; there is no saved state, so an empty Bundle is
            // passed.
            if (!Forms.IsInitialized)
            {
                Forms.Init(Android.App.Application.Context, new Android.OS.Bundle());
            }

            jobParamsMap.Add(args);
            Log.Debug("Background Service", "Background Task Started " + args.JobId);

            if (args.JobId == 1001)
            {
                // The Bluetooth handles are static and set up once per process; if any is
                // unavailable the job returns early, false telling the system that it is done.
                if (_bleDevice == null)
                {
                    _bleDevice = Plugin.BLE.CrossBluetoothLE.Current;
                    if (_bleDevice == null) return false;
                    if (Plugin.BLE.CrossBluetoothLE.Current == null) return false;
                    _adapter = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
                    if (_adapter == null) return false;
                    // ScanTimeout is in milliseconds, and Scanning sets it again to 4000 on
                    // _bleDevice.Adapter before each scan.
                    _adapter.ScanTimeout = 10000;
                }

                // Scanning is async void, so this call returns at its first await and the job goes
                // on without waiting for the scan.
                Scanning();
            }

            // TryServerComms is also async void, so control comes back here once it first awaits,
            // before any sync completes.
            ZensaRen.Droid.AppStartup.TryServerComms("JobService-OnStartJob");
            Log.Debug("Background Service", "Background Task Succeeded");
            // Passing false asks for no backoff retry; the job's periodic schedule runs it again.
            JobFinished(args, false);

            return true;
        }

        public override bool OnStopJob(JobParameters args)
        {
            jobParamsMap.Remove(args);
            Android.Util.Log.Info(Tag, "on stop job: " + args.JobId);
            // Returning true asks the scheduler to reschedule the stopped job by its backoff
            // criteria.
            return true;
        }

        /// <summary>
        /// Starts one low-power scan filtered to the sensor's service ids. It does nothing when no
        /// paired device name is stored or Bluetooth is unavailable or off, and it relies on
        /// OnStartJob having set _bleDevice.
        /// </summary>
        public async void Scanning()
        {
            Log.Verbose("JobService-Start Norderio-BLE Scan");

            if (string.IsNullOrEmpty(Settings.PairedExternalDeviceName))
            {
                Log.Verbose("Aborting Scan Due To no Device");
                return;
            }

            if (_bleDevice.IsAvailable)
            {
                if (_bleDevice.IsOn)
                {
                    Log.Verbose("BLE Bluetooth is On");
                    _bleDevice.Adapter.ScanMode = Plugin.BLE.Abstractions.Contracts.ScanMode.LowPower;
                    Log.Verbose("BLE IS SCANNING");
                    _bleDevice.Adapter.ScanTimeout = 4000;
                    // Filters on the accelerometer and DFU service ids so only the external sensor
                    // is reported. A scan that fails to start (a permission missing) is logged, as
                    // nothing outside this async void method could catch it.
                    try
                    {
                        await _bleDevice.Adapter.StartScanningForDevicesAsync(
                            new[] { NorderioExternalDeviceManager.AccelServiceId, NorderioExternalDeviceManager.DfuServiceId }, null, true
                            );

                        // Reached only once the awaited scan call has returned without throwing.
                        var notificationService = DependencyService.Get<ILocalNotification>();
                        notificationService.RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "BLE SCAN");
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error(ex, "JobService-BLE Scan failed");
                    }

                }
            }
        }
    }
}
