using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Host;
using LorroLio.Helpers;
using LorroLio.Services;
using LorroLio.UI;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using Xunit;
using ZensaRen.Droid.Services;

namespace LorroLio.Tests
{
    /// <summary>
    /// The tag, its firmware update, the OBD adapter and the tag's beacon, through the pairing pages,
    /// NorderioExternalDeviceManager, DfuController (via FirmwareUpdateMonitor), NorderioCoreLocation and
    /// LocationService, with the simulated radio and the portal stand-in.
    /// </summary>
    public class BluetoothTests
    {
        /// <summary>
        /// Shortcuts to the two singletons. Their fields and events are read and subscribed
        /// directly.
        /// </summary>
        static NorderioExternalDeviceManager Mgr => NorderioExternalDeviceManager.Instance;
        static NorderioCoreLocationPrivate Core => NorderioCoreLocationPrivate.Instance;

        /// <summary>
        /// The whole pairing path: select pages, list row, stored settings, portal message, trip
        /// start and connection.
        /// </summary>
        [Fact]
        public async Task PairingATagFromTheSelectPagesStoresItSendsDonglePairedAndStartsATrip()
        {
            var home = await Arrange();
            try
            {
                // The tag must be added to the radio before the scan the pairing page starts.
                SimulatedRadio.AddTag("Norderio_11");
                await Push(home, new ExternalDeviceSelectPageStep1());
                await Tap("Start pairing");
                // Tapping "Start pairing" must move the app to step 2.
                var step2 = Assert.IsType<ExternalDeviceSelectPageStep2>(TheApp.CurrentPage);
                var list = Tree(step2).OfType<ListView>().Single();
                IDevice tag = null;
                // The rows are polled until the tag appears. The assignment inside the lambda
                // keeps the found device for the selection below.
                Assert.True(await TheApp.Eventually(() => (tag = Rows(list).FirstOrDefault(d => d.Name == "Norderio_11")) != null, 10));
                // Selecting the row is the pairing action itself.
                await Phone.RunOnMainThread(() => list.SelectedItem = tag);
                TheApp.Idle();

                Assert.IsType<ExternalDeviceSelectPageStep3>(TheApp.CurrentPage);
                Assert.Equal("Norderio_11", Settings.PairedExternalDeviceName);
                // The stored id is the device Id as a string.
                Assert.Equal(tag.Id.ToString(), Settings.PairedExternalDeviceId);
                Assert.True(await Sent(m => m.Contains("DonglePaired") && m.Contains("Norderio_11")));
                // The null-conditional makes a missing trip fail the comparison instead of
                // throwing.
                Assert.Equal(AutoStartReason.NorderioBeaconTap, Core.CurrentTrip?.StartReason);
                // The connection is awaited separately, since it can come after the page change.
                Assert.True(await TheApp.Eventually(() => Mgr.CurrDongle?.Name == "Norderio_11"));
                await Tap("Finish");
                // Finish must bring the app back to the page the test began on.
                Assert.Same(home, TheApp.CurrentPage);
            }
            finally
            {
                await Restore(home);
            }
        }

        [Fact]
        public async Task InATripTheTagsFramesAreRecordedAShockIsReportedAsACrashAndIgnitionOffStopsTheTrip()
        {
            var home = await Arrange();
            var highG = new List<DateTime>();
            // High-g events can arrive on other threads, so their timestamps are collected under a
            // lock.
            EventHandler<SensorDataAvailableEventArgs> watch = (s, e) => { if (e.IsHighG) lock (highG) highG.Add(e.Timestamp); };
            // Subscribed before the trip starts, and removed in the finally so later tests don't
            // feed this list.
            Mgr.SensorDataAvailable += watch;
            try
            {
                SimulatedRadio.AddTag("Norderio_12");
                // The ignition is set on before pairing, so frames report IgnOn from the start.
                SimulatedRadio.SetIgnition(true, "Norderio_12");
                await PairTag("Norderio_12");
                NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual);
                var trip = Core.CurrentTrip;
                Assert.NotNull(trip);

                // The frames reach the trip's sensor data: the tag lies flat with the ignition on.
                Assert.True(await TheApp.Eventually(() => Core.lastAccel.Timestamp != 0 && Core.lastAccel.IgnOn && Math.Abs(Core.lastAccel.AccelZ - 1) < 0.01));
                Assert.True(Mgr.CurrentDeviceState.IsConnected);
                // The page is built on the main thread, and its single label must report the
                // connection.
                var debug = await Phone.RunOnMainThread(() => new DebugPage());
                Assert.Contains("Device Connected: True", Tree(debug).OfType<Label>().Single().Text);

                // A shock opens the crash window; the window closes (and the crash is reported with its
                // high-g sample) with the first frame more than 30 s of tag time later.
                SimulatedRadio.Shock(6, "Norderio_12");
                // Exactly one high-g event must follow the single shock.
                Assert.True(await TheApp.Eventually(() => { lock (highG) return highG.Count == 1; }, 5));

                // Two ignition-off frames ask for the stop, which follows 30 s later.
                await Task.Delay(6000);
                SimulatedRadio.SetIgnition(false, "Norderio_12");

                // The limit of 35 leaves room for the 30 s crash window to close.
                Assert.True(await TheApp.Eventually(() => TheApp.Server.State.Crashes.Any(c => c.TripId == trip.TripId.ToString()), 35));
                var crash = TheApp.Server.State.Crashes.Single(c => c.TripId == trip.TripId.ToString());
                Assert.Equal(1, crash.HighGSamples);
                // The reported peak must match the shock of 6.
                Assert.InRange(crash.MaxG, 6, 6.1);
                // The portal's activity message must tie the crash id to the trip.
                Assert.True(await Sent(m => m.Contains("DongleActivity") && m.Contains(crash.CrashId) && m.Contains(trip.TripId.ToString())));
                // The trip is still open here, because the ignition-off stop only follows 30 s
                // later.
                Assert.True(Core.InTrip);

                // The trip's inactivity timer runs 240 s: only the ignition-off stop ends it this soon.
                Assert.True(await TheApp.Eventually(() => !Core.InTrip, 15));
                Assert.False(Core.lastAccel.IgnOn);
                // The tag must also be disconnected once the trip has ended.
                Assert.True(await TheApp.Eventually(() => !Mgr.CurrentDeviceState.IsConnected));
            }
            finally
            {
                Mgr.SensorDataAvailable -= watch;
                await Restore(home);
            }
        }

        [Fact]
        public async Task FirmwareUpdateFromTheMonitorFlashesTheServersFirmwareOnceAndTheTagReportsTheNewRevision()
        {
            var home = await Arrange();
            try
            {
                SimulatedRadio.AddTag("Norderio_13", 1000);
                await PairTag("Norderio_13");
                // Only messages after this count are searched for the upgrade's start and end.
                var udpBefore = TheApp.Server.State.UdpMessages.Count;
                var monitor = await OpenFirmwareUpdateMonitor(home);

                // On success the monitor closes itself.
                Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage == home, 30), Log(monitor));
                // The start message must name the server's firmware build.
                Assert.True(await Sent(m => m.Contains("StartFirmwareUpgrade") && m.Contains("Firmware-1042"), udpBefore));
                Assert.True(await Sent(m => m.Contains("EndFirmwareUpgrade-Success"), udpBefore));

                // Back in range under its name, the tag is seen by the next scan: that starts no new update.
                var done = DateTime.UtcNow;
                var autoStart = Settings.AutoStartTracking;
                // Off so the tag's beacon, seen again by the scan, can't start a trip.
                Settings.AutoStartTracking = false;
                try
                {
                    await Task.Delay(1500);
                    // A scan still running would turn the start below into a no-op.
                    await StopScan();
                    Mgr.StartDiscoveringDevices();
                    // discoveredDevices maps each device to when it was last seen, and it is read
                    // on the main thread.
                    Assert.True(await TheApp.Eventually(() => TheApp.OnMain(() => Mgr.discoveredDevices.Any(d => d.Key.Name == "Norderio_13" && d.Value > done)), 10),
                        "scanning " + CrossBluetoothLE.Current.Adapter.IsScanning + ", connected: " + string.Join(",", CrossBluetoothLE.Current.Adapter.ConnectedDevices.Select(d => d.Name)));
                    TheApp.Idle();
                }
                finally
                {
                    Settings.AutoStartTracking = autoStart;
                    await StopScan();
                }
                // One "DownloadingFirmware" line in the log means the rescan started no second
                // update.
                Assert.Single(Log(monitor).Split('\n'), l => l.Contains("DownloadingFirmware"));

                // Connected again, the tag reports the server's build.
                Mgr.ConnectDefaultDeviceAndStartUpdates();
                Assert.True(await TheApp.Eventually(() => Settings.NorderioDongleFirmwareVersion == "Norderio Tag FW 1042"));
                Assert.True(await Sent(m => m.Contains("FirmwareRevisionChanged") && m.Contains("Norderio Tag FW 1042")));
            }
            finally
            {
                await Restore(home);
            }
        }

        [Fact]
        public async Task FirmwareUpdateTheCoreStartsInATripReconnectsTheTagWhoseFramesThenArriveOnce()
        {
            var home = await Arrange();
            var frames = new List<long>();
            // Frames are recorded by RawTimestamp under a lock, since they arrive on other
            // threads.
            EventHandler<SensorDataAvailableEventArgs> watch = (s, e) => { lock (frames) frames.Add(e.RawTimestamp); };
            try
            {
                SimulatedRadio.AddTag("Norderio_18", 1000);
                await PairTag("Norderio_18");
                NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual);
                // The tag must be connected for the trip before the update is triggered.
                Assert.True(await TheApp.Eventually(() => Mgr.CurrDongle?.Name == "Norderio_18"));
                var udpBefore = TheApp.Server.State.UdpMessages.Count;

                // What the core does once the trip is fast enough and the tag's firmware is older than the portal's.
                Mgr.TriggerFirmwareUpdate(Guid.Empty);
                Assert.True(await Sent(m => m.Contains("EndFirmwareUpgrade-Success"), udpBefore));

                // The tag is back under its name; the reconnect after the update finds it by name within 10 s.
                await Task.Delay(12000);
                // After the wait the stored firmware must be the new build and the tag connected
                // again.
                Assert.Equal("Norderio Tag FW 1042", Settings.NorderioDongleFirmwareVersion);
                Assert.Equal("Norderio_18", Mgr.CurrDongle?.Name);
                // Subscribed only after the reconnect, so only frames from the reconnected tag are
                // collected.
                Mgr.SensorDataAvailable += watch;
                await Task.Delay(2000);
                lock (frames)
                {
                    Assert.NotEmpty(frames);
                    // No raw timestamp may appear twice, so each frame reached subscribers once.
                    Assert.Equal(frames.Distinct().Count(), frames.Count);
                }
            }
            finally
            {
                Mgr.SensorDataAvailable -= watch;
                await Restore(home);
            }
        }

        [Fact]
        public async Task FirmwareUpdateWhoseImageFailsTheBootloadersCrcCheckIsReportedAsAFailure()
        {
            var home = await Arrange();
            try
            {
                SimulatedRadio.AddTag("Norderio_14", 1000);
                await PairTag("Norderio_14");
                // The fault makes the simulated bootloader reject the image with a CRC error.
                SimulatedRadio.FlashFault("Norderio_14");
                var udpBefore = TheApp.Server.State.UdpMessages.Count;
                var monitor = await OpenFirmwareUpdateMonitor(home);

                Assert.True(await TheApp.Eventually(() => Log(monitor).Contains("Upgrade Failed"), 30), Log(monitor));
                Assert.Contains("CrcError", Log(monitor));
                // Unlike a successful update, the monitor stays open after a failure.
                Assert.Same(monitor, TheApp.CurrentPage);
                Assert.True(await Sent(m => m.Contains("EndFirmwareUpgrade-Failure") && m.Contains("CrcError"), udpBefore));
                // No success message may follow the failure.
                Assert.DoesNotContain(TheApp.Server.State.UdpMessages.Skip(udpBefore), m => m.Contains("EndFirmwareUpgrade-Success"));
            }
            finally
            {
                await Restore(home);
            }
        }

        [Fact]
        public async Task FirmwareUpdateWhoseDownloadedImageIsGoneIsReportedAsAFailure()
        {
            var home = await Arrange();
            var crashes = new List<Exception>();
            Action<Exception> crashed = e => { lock (crashes) crashes.Add(e); };
            // The phone's Crashed event collects unhandled exceptions, which must stay empty.
            Phone.Crashed += crashed;
            try
            {
                SimulatedRadio.AddTag("Norderio_16", 1000);
                await PairTag("Norderio_16");
                var monitor = await OpenFirmwareUpdateMonitor(home);

                // The zip is downloaded before the tag is put into its bootloader; it is gone when the bootloader is found.
                Assert.True(await TheApp.Eventually(() => Log(monitor).Contains("ScanningForDfuTarget"), 30), Log(monitor));
                // The downloaded zips are deleted from the Firmware folder under Personal, which
                // lies inside the test run's HOME.
                foreach (var zip in Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Firmware")))
                    File.Delete(zip);

                Assert.True(await TheApp.Eventually(() => Log(monitor).Contains("Upgrade Failed"), 30), Log(monitor));
                // The lost file must show up as an exception in the monitor's log, while the list
                // of crashes stays empty.
                Assert.Contains("Exception", Log(monitor));
                lock (crashes) Assert.Empty(crashes);
            }
            finally
            {
                Phone.Crashed -= crashed;
                await Restore(home);
            }
        }

        [Fact]
        public async Task ATripWhoseTagIsOutOfRangeAtItsStartConnectsTheTagWhenItComesBack()
        {
            var home = await Arrange();
            try
            {
                SimulatedRadio.AddTag("Norderio_17");
                await PairTag("Norderio_17");
                // The tag leaves range after pairing and before the trip starts.
                SimulatedRadio.Remove("Norderio_17");
                NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual);

                // The connect attempt gives up after 20 s; the tag is back in range after that.
                await Task.Delay(22000);
                Assert.Null(Mgr.CurrDongle);
                SimulatedRadio.AddTag("Norderio_17");
                // The tag must be connected once it is back, within a limit of 15.
                Assert.True(await TheApp.Eventually(() => Mgr.CurrDongle?.Name == "Norderio_17", 15));
            }
            finally
            {
                await Restore(home);
            }
        }

        [Fact]
        public async Task PairingAnObdAdapterPutsItsEngineSpeedIntoTheNextGpsFixOfATrip()
        {
            var home = await Arrange();
            try
            {
                SimulatedRadio.AddObd("IOS-Vlink");
                // The adapter reports 1726 rpm, the value traced into the trip's next fix.
                SimulatedRadio.SetRpm(1726, "IOS-Vlink");
                await Push(home, new ExternalObdDeviceSelectPageStep1());
                await Tap("Start pairing");
                var step2 = Assert.IsType<ExternalObdDeviceSelectPageStep2>(TheApp.CurrentPage);
                var list = Tree(step2).OfType<ListView>().Single();
                IDevice obd = null;
                Assert.True(await TheApp.Eventually(() => (obd = Rows(list).FirstOrDefault(d => d.Name == "IOS-Vlink")) != null, 10));
                await Phone.RunOnMainThread(() => list.SelectedItem = obd);
                TheApp.Idle();
                Assert.Equal("IOS-Vlink", Settings.PairedExternalObdDeviceName);
                Assert.Equal(obd.Id.ToString(), Settings.PairedExternalObdDeviceId);
                // The portal must receive "ObdPaired" with the adapter's name.
                Assert.True(await Sent(m => m.Contains("ObdPaired") && m.Contains("IOS-Vlink")));
                await Tap("Finish");
                Assert.Same(home, TheApp.CurrentPage);

                NorderioCoreLocation.Instance.StartTrip(AutoStartReason.Manual);
                // Rpm is read through .Value once the adapter's data has arrived.
                Assert.True(await TheApp.Eventually(() => Mgr.LatestObdData_EngineRpm?.Rpm.Value == 1726, 15));
                await Phone.FeedLocation(51.5007, -0.1246, 12);
                // The fix fed after the rpm arrived must carry 1726 in the core's current
                // position.
                Assert.True(await TheApp.Eventually(() => Core.CurrentPosition?.ObdEngineRpm == 1726, 5));
            }
            finally
            {
                await Restore(home);
            }
        }

        [Fact]
        public async Task TheLocationServicesScanSeesThePairedTagsBeaconAndStartsATrip()
        {
            var home = await Arrange();
            try
            {
                SimulatedRadio.AddTag("Norderio_15");
                // The name gives the beacon UUID (LocationService.ReConfigureBeacons); the tag advertises it.
                Settings.PairedExternalDeviceName = "Norderio_15";
                var service = Phone.Services.OfType<LocationService>().Single();

                // The service's alarm starts it again, and each start scans.
                Assert.True(Phone.FireAlarm());
                Assert.True(await TheApp.Eventually(() => Core.InTrip, 10));
                Assert.Equal(AutoStartReason.NorderioBeaconDetected, Core.CurrentTrip.StartReason);
                // The service itself must report that it is in the beacon.
                Assert.True(service.IsInBeacon);
            }
            finally
            {
                await Restore(home);
            }
        }

        [Fact]
        public async Task APairedNameWithoutMajorAndMinorLeavesTheCommonBeaconToItsSubscriber()
        {
            var home = await Arrange();
            var seen = new List<IBeaconFoundEventArgs>();
            EventHandler<IBeaconFoundEventArgs> subscriber = (s, e) => { lock (seen) seen.Add(e); };
            try
            {
                // Too long for its own UUID, the name keeps the common one, which its tag advertises with major and minor 0.
                SimulatedRadio.AddTag("Norderio_123");
                // A name whose tag advertises the common UUID with major and minor both 0.
                Settings.PairedExternalDeviceName = "Norderio_123";
                // The subscriber is set through the core, and the finally removes it from the
                // service's beaconFound event.
                NorderioCoreLocation.Instance.SetBeaconFoundEventHandler(subscriber);

                Assert.True(Phone.FireAlarm());
                Assert.True(await TheApp.Eventually(() => { lock (seen) return seen.Count > 0; }, 10));
                // The first beacon seen must have major and minor both 0.
                Assert.Equal((0, 0), (seen[0].BeaconMajor, seen[0].BeaconMinor));
            }
            finally
            {
                Phone.Services.OfType<LocationService>().Single().beaconFound -= subscriber;
                await Restore(home);
            }
        }

        [Fact]
        public async Task AScanThatFailsToStartInJob1001OrTheAlarmsPassIsLoggedAndThePassEnds()
        {
            var home = await Arrange();
            var crashes = new List<Exception>();
            Action<Exception> crashed = e => { lock (crashes) crashes.Add(e); };
            Phone.Crashed += crashed;
            try
            {
                SimulatedRadio.AddTag("Norderio_16");
                Settings.PairedExternalDeviceName = "Norderio_16";
                // While this is set, starting a scan fails with the given message.
                SimulatedRadio.ScanRefusal = "Need the BLUETOOTH_SCAN permission";

                // The job's pass and the alarm's pass each meet the refused scan.
                Assert.True(Phone.RunJob(1001));
                Assert.True(Phone.FireAlarm());
                TheApp.Idle();
                lock (crashes)
                    Assert.Empty(crashes);
                // The failed passes must leave no trip notice on the phone.
                Assert.DoesNotContain(Phone.Notifications.Values, n => n.Text == "Recording Trip");
            }
            finally
            {
                SimulatedRadio.ScanRefusal = null;
                Phone.Crashed -= crashed;
                await Restore(home);
            }
        }

        // ---- Arranging and restoring ----

        static async Task<Page> Arrange()
        {
            // Same start as the Android tests, but the current page is returned as home for
            // Restore.
            await TheApp.StartAsync();
            TheApp.SignIn();
            // Set before Reset, so radio callbacks run through the phone's main-thread queue.
            SimulatedRadio.MainThread = Phone.Post;
            SimulatedRadio.Reset();
            await TheApp.NoTrip();
            return TheApp.CurrentPage;
        }

        /// <summary>Ends the trip, forgets the devices and their pairing, and goes back to the page the test began on.</summary>
        static async Task Restore(Page home)
        {
            // Any scan is stopped first, then the trip is ended, before the settings are cleared.
            await StopScan();
            await TheApp.NoTrip();
            // Empty names and ids leave no device paired for the next test.
            Settings.PairedExternalDeviceName = "";
            Settings.PairedExternalDeviceId = "";
            Settings.PairedExternalObdDeviceName = "";
            Settings.PairedExternalObdDeviceId = "";
            Settings.EnableiBeaconScan = false;
            Settings.ResetOrientation = false;
            Settings.NorderioDongleFirmwareVersion = "";
            // Run after the name is cleared, so the beacons follow the empty name.
            DependencyService.Get<IGeofenceService>().ReConfigureBeacons();
            // Stopped again after reconfiguring, then the radio is reset.
            await StopScan();
            SimulatedRadio.Reset();
            await Phone.RunOnMainThread(() =>
            {
                // Pops until home is on top. PopAsync isn't awaited inside the loop, and Idle
                // below lets the pops finish.
                while (home.Navigation.NavigationStack.Count > 0 && home.Navigation.NavigationStack.Last() != home)
                    home.Navigation.PopAsync(false);
            });
            TheApp.Idle();
            // The service's next scan pass scans even within 10 s of this test's.
            typeof(LocationService).GetField("LastBleScan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
        }

        /// <summary>Pairs the tag by name; the device manager's scan learns its Id (as after a firmware update).</summary>
        static async Task PairTag(string name)
        {
            // Seen while paired, the tag's beacon would start a trip (LocationService also sees the scan).
            var autoStart = Settings.AutoStartTracking;
            // Off during the pairing scan, and put back in the finally.
            Settings.AutoStartTracking = false;
            try
            {
                // Only the name is set. The id is learned by the device manager's scan.
                Settings.PairedExternalDeviceName = name;
                await StopScan();
                Mgr.StartDiscoveringDevices();
                // The wait ends once the scan has stored an id, with a limit of 10.
                Assert.True(await TheApp.Eventually(() => Settings.PairedExternalDeviceId != "", 10));
                TheApp.Idle();
            }
            finally
            {
                Settings.AutoStartTracking = autoStart;
                await StopScan();
            }
        }

        /// <summary>A scan still running makes the next start a no-op.</summary>
        static Task StopScan() => CrossBluetoothLE.Current.Adapter.StopScanningForDevicesAsync();

        /// <summary>Settings' way to the monitor: the paired tag's page, "Update Firmware".</summary>
        static async Task<FirmwareUpdateMonitor> OpenFirmwareUpdateMonitor(Page home)
        {
            await Push(home, new ExternalDeviceRemovePageStep1());
            await Tap("Update Firmware");
            return Assert.IsType<FirmwareUpdateMonitor>(TheApp.CurrentPage);
        }

        // ---- The screen ----

        static List<IDevice> Rows(ListView list) => TheApp.OnMain(() => ((IEnumerable<IDevice>)list.ItemsSource).ToList());

        static async Task Push(Page home, Page page)
        {
            // Pushing runs on the main thread, then Idle lets the page appear.
            await Phone.RunOnMainThread(() => home.Navigation.PushAsync(page));
            TheApp.Idle();
        }

        static async Task Tap(string text)
        {
            // Single throws if the page has no button with that text, or more than one.
            await Phone.RunOnMainThread(() => Tree(TheApp.CurrentPage).OfType<Button>().Single(b => b.Text == text).SendClicked());
            TheApp.Idle();
        }

        /// <summary>
        /// The monitor's single label holds its log, read on the main thread.
        /// </summary>
        static string Log(FirmwareUpdateMonitor monitor) => TheApp.OnMain(() => Tree(monitor).OfType<Label>().Single().Text);

        /// <summary>
        /// The same as TheApp.Sent with a limit of 10, searching messages after skip.
        /// </summary>
        static Task<bool> Sent(Func<string, bool> match, int skip = 0) => TheApp.Sent(match, skip, 10);


        /// <summary>
        /// Walks the element and then each logical child's subtree, depth first.
        /// </summary>
        static IEnumerable<Element> Tree(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Tree));
    }
}
