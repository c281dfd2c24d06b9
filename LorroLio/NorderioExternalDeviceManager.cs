/*
 * Manages Bluetooth LE links to two in-car dongles: a motion dongle that streams accelerometer and
 * gyro packets and accepts control writes, and an OBD dongle that carries a serial text protocol.
 * Each connect method either connects to a stored device ID or scans, so that OnDeviceDiscovered
 * can store the ID by name before the method retries itself. The adapter's connect, disconnect and
 * discovery events update CurrDongle and CurrentObdDongle, and restart connection while
 * desiredConnection is set. Motion packets are decoded in DecodeAccelerometer and raised through
 * SensorDataAvailable, while samples passed to AddAccelerometerSample feed an orientation estimate
 * that is written back to the dongle as a fixed-point rotation matrix. OBD requests go out on each
 * GPS_UPDATE message, paced by a prompt signal that DecodeObd sets when the device replies.
 */
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.OBD;
using LorroLio.OBD.DataTypes;
using LorroLio.Services;
using NordicDFU;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorroLio
{
    public class NorderioExternalDeviceManager
    {
        #region Global

        /// <summary>
        /// Q5.11 scale: a component of 1.0 becomes 2048, 0.5 becomes 1024 and -0.25 becomes -512.
        /// </summary>
        private const int BIT_TO_G = 2048;
        private const float BIT_TO_DEGSEC = 131.2f;
        private const int SAMPLES_PER_SECOND = 2;
        /// <summary>
        /// Minimum number of straight-line samples needed before AddAccelerometerSample starts an
        /// orientation attempt.
        /// </summary>
        private const int ORIENTATION_SAMPLE_COUNT_STRAIGHTLINE = 30;
        /// <summary>
        /// Size of the general sample window; an attempt starts once it holds one sample more than
        /// this.
        /// </summary>
        private const int ORIENTATION_SAMPLE_COUNT_ALL = 400;
        /// <summary>
        /// Quality threshold: OrientateSensorData ignores orientations below it, and
        /// attemptOrientation accepts only results strictly above it.
        /// </summary>
        private const double TARGET_QUALITY = 0.25;

        private IAdapter _bleAdapter;
        /// <summary>
        /// Used both as a scan filter and to look up the motion service on a connected dongle.
        /// </summary>
        public static Guid AccelServiceId = GuidExtension.UuidFromPartial(0xfffa);
        public static Guid ObdServiceId = Guid.Parse("E7810A71-73AE-499D-8C15-FAA9AEF0C3F2");
        /**
         * Characteristic used to carry serial communication between the OBD device and the mobile app.
         */
        public static Guid ObdRs232CharId = Guid.Parse("BEF8D6C9-9C21-4C9E-B632-BD58C1009F9F");
        private Guid AccelCharId = GuidExtension.UuidFromPartial(0xffaa); // Acceleration Measurements
        private Guid MgmtCharId = GuidExtension.UuidFromPartial(0xffab); // Dongle Control
        private Guid DeviceInfoServiceId = GuidExtension.UuidFromPartial(0x180a);

        /// <summary>
        /// Set in OnDeviceConnected when the connected device's ID matches the stored paired ID,
        /// and cleared by OnDeviceDisconnected; null means there is no motion dongle link.
        /// </summary>
        public IDevice CurrDongle;
        /// <summary>
        /// Same role as CurrDongle for the OBD dongle, matched against the stored OBD device ID.
        /// </summary>
        public IDevice CurrentObdDongle;
        private Guid DeviceInfoFwRevCharId = GuidExtension.UuidFromPartial(0x2a26);
        private Guid DeviceInfoSerialCharId = GuidExtension.UuidFromPartial(0x2A25);
        private Guid DeviceInfoHwSerialCharId = GuidExtension.UuidFromPartial(0x2a27);
        /// <summary>
        /// Refreshed on connect and on every motion packet; PingDongle disconnects the dongle when
        /// this is more than 20 s old.
        /// </summary>
        public DateTime LastAccelData = DateTime.UtcNow;
        /// <summary>
        /// Refreshed on OBD connect and on every OBD notification; WriteObdData disconnects the OBD
        /// dongle when this is more than 20 s old.
        /// </summary>
        public DateTime LastObdData = DateTime.UtcNow;
        /// <summary>
        /// Holds the firmware revision read at connect and the latest average and regular samples
        /// decoded from the dongle.
        /// </summary>
        public DeviceState CurrentDeviceState = new DeviceState();
        private IBluetoothLE _bluetooth;
        private bool UpdateFirmware = false;
        public static Guid DfuServiceId = Guid.Parse("00001530-1212-efde-1523-785feabcd123");

        /// <summary>
        /// The empty default handler lets DecodeAccelerometer invoke the event without a null check
        /// when nobody has subscribed.
        /// </summary>
        public event EventHandler<SensorDataAvailableEventArgs> SensorDataAvailable = (d, e) => { };

        /// <summary>
        /// Persists between notifications, so a line that arrives in pieces is joined before
        /// FinishLine decodes it.
        /// </summary>
        private readonly StringBuilder _lineBuffer = new StringBuilder();
        /// <summary>
        /// Starts signalled so the first OBD request can go out before the device has sent any
        /// prompt.
        /// </summary>
        private readonly AutoResetEvent _hasPrompt = new AutoResetEvent(true);
        /// <summary>
        /// Last engine RPM decoded by FinishLine; it is never cleared, so it keeps its value after
        /// the OBD link drops.
        /// </summary>
        public EngineRPM LatestObdData_EngineRpm;

        /// <summary>
        /// Zero means no time anchor has been set yet; the next motion packet's clock value becomes
        /// the anchor.
        /// </summary>
        private int sensorClock;
        private DateTime sensorClockStart = DateTime.UtcNow;
        /// <summary>
        /// One flag serves both dongles: either connect method sets it, StopAccelUpdates clears it,
        /// and OnDeviceDisconnected reconnects only while it is set.
        /// </summary>
        public bool desiredConnection;
        /// <summary>
        /// Maps each discovered device to the UTC time it was last seen.
        /// </summary>
        public Dictionary<IDevice, DateTime> discoveredDevices;
        private static NorderioExternalDeviceManager instance;
        private ILoggingService _logger;
        private IService AccelService;
        private ICharacteristic MgmtChar;
        private ICharacteristic AccelChar;
        private ICharacteristic ObdChar;
        private IService ObdService;

        /// <summary>
        /// The constructor also assigns instance, so this returns the most recently constructed
        /// manager, whether or not it was created through this property.
        /// </summary>
        public static NorderioExternalDeviceManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new NorderioExternalDeviceManager();
                }

                return instance;
            }
        }

        #endregion Global

        #region DeviceOrientation Stuff

        public SensorData OrientateSensorData(SensorData inSample)
        {
            // Samples pass through unchanged until an orientation with a quality of at least 0.25
            // is held; exactly 0.25 counts as usable here, although attemptOrientation only stores
            // results above it.
            if (this.currentOrientation == null || this.currentOrientation.m_quality < NorderioExternalDeviceManager.TARGET_QUALITY)
            {
                return inSample;
            }

            // Each output axis is the projection of the raw vector onto one basis vector (forwards
            // gives X, sideways gives Y, earth gives Z), applied in the same way to acceleration
            // and to gyro; the result is flagged IsOrientated.
            return new SensorData()
                                   {
                                       IgnOn = inSample.IgnOn,
                                       IsOrientated = true,
                                       Timestamp = inSample.Timestamp,
                                       AccelX =
                                           DeviceOrientation.projectVectorOntoVector(
                                                    inSample.AccelX,
                                                    inSample.AccelY,
                                                    inSample.AccelZ,
                                                    this.currentOrientation.m_forwardsVector.m_x,
                                                    this.currentOrientation.m_forwardsVector.m_y,
                                                    this.currentOrientation.m_forwardsVector.m_z),
                                       AccelY =
                                           DeviceOrientation.projectVectorOntoVector(
                                                   inSample.AccelX,
                                                   inSample.AccelY,
                                                   inSample.AccelZ,
                                                   this.currentOrientation.m_sidewaysVector.m_x,
                                                   this.currentOrientation.m_sidewaysVector.m_y,
                                                   this.currentOrientation.m_sidewaysVector.m_z),
                                       AccelZ =
                                           DeviceOrientation.projectVectorOntoVector(
                                                    inSample.AccelX,
                                                    inSample.AccelY,
                                                    inSample.AccelZ,
                                                    this.currentOrientation.m_earthVector.m_x,
                                                    this.currentOrientation.m_earthVector.m_y,
                                                    this.currentOrientation.m_earthVector.m_z),
                                       GyroX =
                                           DeviceOrientation.projectVectorOntoVector(
                                                    inSample.GyroX,
                                                    inSample.GyroY,
                                                    inSample.GyroZ,
                                                    this.currentOrientation.m_forwardsVector.m_x,
                                                    this.currentOrientation.m_forwardsVector.m_y,
                                                    this.currentOrientation.m_forwardsVector.m_z),
                                       GyroY =
                                           DeviceOrientation.projectVectorOntoVector(
                                                   inSample.GyroX,
                                                   inSample.GyroY,
                                                   inSample.GyroZ,
                                                   this.currentOrientation.m_sidewaysVector.m_x,
                                                   this.currentOrientation.m_sidewaysVector.m_y,
                                                   this.currentOrientation.m_sidewaysVector.m_z),
                                       GyroZ =
                                           DeviceOrientation.projectVectorOntoVector(
                                                    inSample.GyroX,
                                                    inSample.GyroY,
                                                    inSample.GyroZ,
                                                    this.currentOrientation.m_earthVector.m_x,
                                                    this.currentOrientation.m_earthVector.m_y,
                                                    this.currentOrientation.m_earthVector.m_z)
                                   };
        }

        /// <summary>
        /// Keeps two rolling windows of samples; once the general window passes 400 and the
        /// straight-line window holds at least 30 samples, an orientation attempt runs and both
        /// windows start over.
        /// </summary>
        public void AddAccelerometerSample(SensorData sample, bool isStraightLine)
        {
            // Straight-line samples return right after being added, so the trimming at the end of
            // the method runs only on calls with a non-straight sample.
            if (isStraightLine)
            {
                this.straightLineAccel.Add(sample);
                return;
            }
            else
            {
                this.allAccel.Add(sample);
                // The check follows the add: with 400 samples held, the 401st triggers the attempt
                // if at least 30 straight-line samples are present; otherwise the trim below
                // brings the count back to 400.
                if (this.allAccel.Count > NorderioExternalDeviceManager.ORIENTATION_SAMPLE_COUNT_ALL &&
                    this.straightLineAccel.Count >= NorderioExternalDeviceManager.ORIENTATION_SAMPLE_COUNT_STRAIGHTLINE)
                {
                    // The lock is taken on the straight-line list, so other code locking that list
                    // waits while the attempt reads both windows and they are cleared.
                    lock (this.straightLineAccel)
                    {
                        this.attemptOrientation();
                        this.straightLineAccel.Clear();
                        this.allAccel.Clear();
                    }
                }
            }

            // Drops the oldest sample, so the window holds at most 400 entries after a
            // non-straight call; after a successful attempt the lists are already empty and
            // nothing is removed.
            if (this.allAccel.Count > NorderioExternalDeviceManager.ORIENTATION_SAMPLE_COUNT_ALL)
            {
                this.allAccel.RemoveAt(0);
            }

            // Removes only one entry per call, so a straight-line list that grew past 30 through
            // straight-line calls shrinks by one each time a non-straight sample arrives.
            if (this.straightLineAccel.Count > NorderioExternalDeviceManager.ORIENTATION_SAMPLE_COUNT_STRAIGHTLINE)
            {
                this.straightLineAccel.RemoveAt(0);
            }
        }

        /// <summary>
        /// Shared by AddAccelerometerSample, attemptOrientation, SetOrientationVector (which clears
        /// both lists) and the diagnostics in DecodeAccelerometer.
        /// </summary>
        private List<SensorData> straightLineAccel = new List<SensorData>();
        private List<SensorData> allAccel = new List<SensorData>();
        private DirectionFromAcceleration orientationManager = new DirectionFromAcceleration();
        /// <summary>
        /// Starts as a default instance, so OrientateSensorData depends on its initial quality
        /// until an attempt succeeds; a failed attempt leaves the previous orientation in place.
        /// </summary>
        private DeviceOrientation currentOrientation = new DeviceOrientation();

        /**
         * Attempt to find the orientation based on the recent acceleration
         * data and the recent near-straight-line acceleration data.
         */
        public bool attemptOrientation()
        {
            // Runs the estimate over both windows. On success it applies the orientation locally,
            // records it against the current GPS position, writes it to the dongle and reports it;
            // on failure it resets LastOrientationDate and reports the failure. Returns whether a
            // new orientation was accepted.
            var orientationNotif = DependencyService.Get<ILocalNotification>();

            orientationNotif.RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Orientation ATTEMPT ");

            var db = TrackingDatabase.Instance;

            // Both conditions must hold: a successful FindDirection whose quality is 0.25 or lower
            // is handled as a failure.
            if (orientationManager.FindDirection(this.allAccel, this.straightLineAccel) ==
                DirectionFromAcceleration.Result.DIRECTION_FROM_ACCEL_SUCCESS &&
                orientationManager.GetCalculatedOrientation().m_quality > NorderioExternalDeviceManager.TARGET_QUALITY)
            {
                this.currentOrientation = orientationManager.GetCalculatedOrientation();
                var latestPoint = NorderioCoreLocation.Instance.CurrentPosition;
                // The current position object is relabelled with the orientation text and stored
                // as a trip record; when there is no position yet, no record is written.
                if (latestPoint != null)
                {
                    latestPoint.Key = "OrientationFound";
                    latestPoint.Value = this.currentOrientation.ToString();
                    db.InsertTripData(new List<GpsPosition> {latestPoint});
                }

                // Each basis-vector component is scaled by 2048 into Q5.11, so a forwards x of
                // 0.7071 becomes Math.Round(1448.16) = 1448. This overload also clears both sample
                // windows once its write finishes.
                this.SetOrientationVector(
                    (short) Math.Round(this.currentOrientation.m_forwardsVector.m_x * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_forwardsVector.m_y * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_forwardsVector.m_z * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_sidewaysVector.m_x * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_sidewaysVector.m_y * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_sidewaysVector.m_z * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_earthVector.m_x * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_earthVector.m_y * NorderioExternalDeviceManager.BIT_TO_G),
                    (short) Math.Round(this.currentOrientation.m_earthVector.m_z * NorderioExternalDeviceManager.BIT_TO_G));

                // Marks when the dongle last received a computed orientation; the failure path
                // resets it to DateTime.MinValue.
                Settings.LastOrientationDate = DateTime.UtcNow;
                orientationNotif.RaiseLocalNotification(
                    NotificationClass.Debug,
                    "Norderio Tracker",
                    "Orientation Sucess - Quality " + this.currentOrientation.m_quality);
                orientationNotif.RaiseLocalNotification(
                    NotificationClass.Debug,
                    "Norderio Tracker",
                    this.currentOrientation.ToString());
                var props = new Dictionary<string, string>();
                props.Add("Quality", currentOrientation.m_quality.ToString());
                props.Add("Orientation", currentOrientation.ToString());
                // Carries the same quality and orientation text as the notifications, sent as
                // DongleActivity.
                DorvaTia.SendUdpMessageToBackend(
                    DorvaTia.UdpMessageType.DongleActivity,
                    props);
                return true;
            }

            // Reaching this point means FindDirection failed or the quality was too low;
            // currentOrientation still holds the previous orientation, and that is what the
            // failure record and messages report.
            Settings.LastOrientationDate = DateTime.MinValue;

            var latestPoint2 = NorderioCoreLocation.Instance.CurrentPosition;
            if (latestPoint2 != null)
            {
                latestPoint2.Key = "OrientationFailure";
                latestPoint2.Value = this.currentOrientation.ToString();
                db.InsertTripData(new List<GpsPosition> {latestPoint2});
            }


            orientationNotif.RaiseLocalNotification(
                NotificationClass.Debug,
                "Norderio Tracker",
                "Orientation FAIL - Quality " + this.currentOrientation.m_quality);
            orientationNotif.RaiseLocalNotification(
                NotificationClass.Debug,
                "Norderio Tracker",
                this.currentOrientation.ToString());
            var props2 = new Dictionary<string, string>();
            props2.Add("Quality", currentOrientation.m_quality.ToString());
            props2.Add("OrientationFail", currentOrientation.ToString());
            DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.DongleActivity, props2);
            return false;
        }

        #endregion DeviceOrientation Stuff

        #region API

        public NorderioExternalDeviceManager()
        {
            // Assigning instance here makes Instance return this object even when it was created
            // directly rather than through the property.
            instance = this;
            this._bluetooth = CrossBluetoothLE.Current;
            this._bleAdapter = CrossBluetoothLE.Current.Adapter;
            // Bluetooth power changes drive the dongle links: turning off stops updates and
            // disconnects, and turning on reconnects both dongles only while a trip is in
            // progress. Exceptions in the handler are caught and dropped.
            this._bluetooth.StateChanged += (s, e) =>
                                            {

                                                try {
                                                    Log.Debug("The bluetooth state changed to" + e.NewState);
                                                    
                                                    if (e.NewState == BluetoothState.Off)
                                                    {
                                                        this.StopAccelUpdates();
                                                    }

                                                    if (e.NewState == BluetoothState.On)
                                                    {
                                                        if (NorderioCoreLocation.Instance.InTrip)
                                                        {
                                                            this.ConnectDefaultDeviceAndStartUpdates();
                                                            this.ConnectDefaultObdDeviceAndStartUpdates();
                                                        }
                                                    }
                                                } catch (Exception ex) {
                                                }
                                            };
            // A lost connection goes through the same path as a clean disconnect; see
            // OnDeviceConnectionLost.
            this._bleAdapter.DeviceConnected += this.OnDeviceConnected;
            this._bleAdapter.DeviceDisconnected += this.OnDeviceDisconnected;
            this._bleAdapter.DeviceConnectionLost += this.OnDeviceConnectionLost;
            this._bleAdapter.DeviceDiscovered += this.OnDeviceDiscovered;
            this._logger = DependencyService.Get<ILoggingService>();
            Log.Verbose("NorderioExternalDeviceManager");
            // Filled by OnDeviceDiscovered with the time each device was last seen.
            this.discoveredDevices = new Dictionary<IDevice, DateTime>();
        }

        /// <summary>
        /// As an async void method, it returns at the first await, and scan errors are not seen by
        /// the caller; results arrive through OnDeviceDiscovered.
        /// </summary>
        public async void StartDiscoveringDevices()
        {
            this._bleAdapter.ScanMode = ScanMode.LowLatency;
            // The filter includes the DFU service, so a dongle advertising only that service is
            // also found and can be handed to TriggerFirmwareUpdate.
            await _bleAdapter.StartScanningForDevicesAsync(new[] {AccelServiceId, DfuServiceId});
        }

        public async void StartDiscoveringObdDevices()
        {
            this._bleAdapter.ScanMode = ScanMode.LowLatency;
            // Same scan as StartDiscoveringDevices but filtered on the OBD services; both methods
            // set low-latency mode on the shared adapter.
            await _bleAdapter.StartScanningForDevicesAsync(new[] { GuidExtension.UuidFromPartial(0x18f0), ObdServiceId });
        }


        public void ConnectToDevice(Guid DeviceId)
        {
            Log.Debug("NorderioBLE: ConnectDevice-" + DeviceId);
            DependencyService.Get<ILocalNotification>()
                .RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "ConnectToDevice");
        }

        private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
        {
            Log.Debug("NorderioBLE: OnDeviceDiscovered " + e.Device.Name);
            // Unnamed devices are ignored, because all matching below compares names.
            if (e.Device.Name == null)
            {
                return;
            }
            // A device advertising under a DFU name starts an update, and it still goes through
            // the pairing checks below.
            if (e.Device.Name == "DfuTarg" || e.Device.Name.StartsWith("NorderioDfu"))
            {
                Log.Debug("NorderioBLE: OnDeviceDiscovered Trigger DFU");
                TriggerFirmwareUpdate(e.Device.Id);
            }

            // A paired name with no stored ID means pairing waits on discovery: the first device
            // seen with that name has its ID stored, and the next connect attempt uses it. Once an
            // ID is stored, later devices with the same name do not replace it.
            if (!String.IsNullOrEmpty(Settings.PairedExternalObdDeviceName) &&
                     String.IsNullOrEmpty(Settings.PairedExternalObdDeviceId) &&
                     e.Device.Name == Settings.PairedExternalObdDeviceName) 
            {
                Settings.PairedExternalObdDeviceId = e.Device.Id.ToString();
            }

            // Same name-to-ID pairing rule as above, applied to the motion dongle settings.
            if (!String.IsNullOrEmpty(Settings.PairedExternalDeviceName) &&
                     String.IsNullOrEmpty(Settings.PairedExternalDeviceId) &&
                     e.Device.Name == Settings.PairedExternalDeviceName)
            {
                Settings.PairedExternalDeviceId = e.Device.Id.ToString();
            }

            // The existence check compares device IDs; a device already known only has its
            // last-seen time refreshed.
            if (this.discoveredDevices.Keys.ToList().FirstOrDefault(i => i.Id == e.Device.Id) == null)
            {
                this.discoveredDevices.Add(e.Device, DateTime.UtcNow);
            }
            else
            {
                this.discoveredDevices[e.Device] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Runs when the DFU controller reports completion, whether the update succeeded or failed.
        /// </summary>
        private void DfuCompletedHandler(object sender, DfuCompletedEventArgs e)
        {
            // Clearing the stored version makes the next firmware read differ from it, so the new
            // revision is reported and stored again on the next connect.
            Settings.NorderioDongleFirmwareVersion = "";
            UpgradeInProgress = false;
            Device.BeginInvokeOnMainThread(() => {
                if (!e.Success)
                {
                    Log.Debug(DateTime.UtcNow + "DfuCompletedHandler " + e.Failure);
                    Log.Debug(DateTime.UtcNow + "DfuCompletedHandler Upgrade Failed");
                }
            });
            // Clearing the paired ID sends the reconnect below down the discovery path, so the ID
            // is learned again from the device found under the paired name.
            Settings.PairedExternalDeviceId = "";
            this.ConnectDefaultDeviceAndStartUpdates();
        }

        /// <summary>
        /// Highest multiple of ten percent already logged during transmission.
        /// </summary>
        private int lastPercent = 0;

        private void DfuProgressHandler(object sender, DfuProgressEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => {
                if (e.Status != DfuStatus.TransmitApplication)
                {
                    Log.Debug(DateTime.UtcNow + " " + e.Status);
                }
                else
                {
                    // A total of zero is skipped to avoid dividing by zero.
                    if (e.Total != 0)
                    {
                        // Example: Index 512 of Total 1024 gives 50.0.
                        double Percent = Math.Round(((double)e.Index / e.Total) * 100, 5);
                        // Logs only when the rounded percentage is a multiple of ten above the
                        // last one logged, so each ten-percent step appears once: with lastPercent
                        // at 40, 47% is skipped and 50% is logged and stored.
                        if (Math.Round(Percent) % 10 == 0 && Math.Round(Percent) > lastPercent)
                        {
                            lastPercent = (int)Math.Round(Percent);

                            Log.Debug(DateTime.UtcNow + " " + Math.Round(Percent) + "%");
                        }

                    }
                }
                
            });
        }
        /// <summary>
        /// Static, so it outlives manager instances, and its Progress and Completed handlers are
        /// attached only once, bound to the instance that first started an update.
        /// </summary>
        private static DfuController UpdateController = null;
        /// <summary>
        /// Set for the length of an update; cleared by DfuCompletedHandler, or here when
        /// StartFirmwareUpdate throws.
        /// </summary>
        private bool UpgradeInProgress = false;
        public void TriggerFirmwareUpdate(Guid deviceId)
        {
            Log.Debug("TriggerFirmwareUpdate called");

            // Either flag blocks a second update, so finding a DFU-named device again while an
            // update runs does nothing.
            if (UpgradeInProgress || DfuController.InProgress)
            {
                Log.Debug("TriggerFirmwareUpdate UpgradeInPrgress");
                return;
            }

            // An empty ID falls back to the connected motion dongle; with none connected, no
            // update starts.
            if (deviceId == Guid.Empty)
            {
                Log.Debug("TriggerFirmwareUpdate empty deviceId");
                if (CurrDongle != null)
                {
                    Log.Debug("TriggerFirmwareUpdate using connected dongle");
                    deviceId = CurrDongle.Id;
                } else {
                    return;
                }
            }
            UpgradeInProgress = true;
            try
            {

                Log.Debug("TriggerFirmwareUpdate StartUpgrade of deviceId: " + deviceId);

                if (UpdateController == null)
                {
                    UpdateController = new DfuController();
                    UpdateController.Progress += DfuProgressHandler;
                    UpdateController.Completed += DfuCompletedHandler;
                }
                // The flag stays set after this call returns; only the completion handler or the
                // catch below clears it.
                UpdateController.StartFirmwareUpdate(deviceId);
            }
            catch (Exception e)
            {
                Log.Debug(e, "TriggerFirmwareUpdate Error with background DFU");
                UpgradeInProgress = false;
            }
        }

        /**
         * Receive the notification that the device connected and remember it
         * as the current dongle if it matches one of the paired devices.
         */
        private void OnDeviceConnected(object s, DeviceEventArgs e)
        {
            try
            {
                Log.Debug("NorderioBLE: OnDeviceConnected");
                DependencyService.Get<ILocalNotification>()
                    .RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "OnDeviceConnected");

                // Guid.Parse throws on a malformed stored ID; the catch below logs it, and the
                // device is not adopted.
                if (!String.IsNullOrEmpty(Settings.PairedExternalDeviceId) && e.Device.Id == Guid.Parse(Settings.PairedExternalDeviceId))
                {
                    // While the paired motion dongle is connected, motion comes from the dongle
                    // instead of the handset, until a disconnect sets UseHandsetMotion back to
                    // true.
                    Settings.UseHandsetMotion = false;
                    // Zero tells DecodeAccelerometer to anchor timestamps to the first packet of
                    // this connection.
                    this.sensorClock = 0;
                    this.CurrDongle = e.Device;
                }
                // Checked on its own, so a device whose ID matches both settings is adopted as
                // both dongles.
                if (!String.IsNullOrEmpty(Settings.PairedExternalObdDeviceId) && e.Device.Id == Guid.Parse(Settings.PairedExternalObdDeviceId)) 
                  {
                    this.CurrentObdDongle = e.Device;
                }
            } 
            catch (Exception ex)
            {
                Log.Debug("OnDeviceConnected: " + ex.Message);
            }

        }

        private void OnDeviceConnectionLost(object s, DeviceEventArgs e)
        {
            this.OnDeviceDisconnected(s, e);
        }

        /**
         * Respond to internal device notification about disconnect event.
         * Try to reconnect to device. Then, report internally and upstream
         */
        private async void OnDeviceDisconnected(object s, DeviceEventArgs e)
        {
            // Only a disconnect of the current motion dongle is handled in this block; other
            // devices fall through to the OBD check below.
            if (CurrDongle != null)
            {
                if (CurrDongle.Id == e.Device.Id)
                {
                    // Cleared first, so PingDongle and later code see no current dongle even if
                    // the cleanup below throws.
                    this.CurrDongle = null;
                    try
                    {
                        Settings.UseHandsetMotion = true;
                        if (this.AccelChar != null)
                        {
                            // The handler is detached and both characteristics dropped, so nothing
                            // from the old connection is used after a reconnect fetches new ones.
                            this.AccelChar.ValueUpdated -= this.DecodeAccelerometer;
                            this.AccelChar = null;
                            this.MgmtChar = null;
                        }

                        // Resetting the clock makes the next connection anchor its timestamps
                        // afresh.
                        this.sensorClock = 0;

                        // StopAccelUpdates clears desiredConnection before it disconnects, so a
                        // requested stop does not reconnect; a link dropped while the flag is
                        // still set does.
                        if (this.desiredConnection)
                        {
                            this.ConnectDefaultDeviceAndStartUpdates();
                        }

                        DependencyService.Get<ILocalNotification>()
                            .RaiseLocalNotification(
                                NotificationClass.Debug,
                                "Norderio Tracker",
                                "OnDeviceDisconnected " + e.Device.Name);

                        // A motion dongle disconnect also asks location tracking to stop the trip,
                        // giving BeaconDisconnect as the reason.
                        NorderioCoreLocation.Instance.AttemptStop(AutoStopReason.BeaconDisconnect);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("OnDeviceDisconnected: " + ex.Message);
                    }
                }
            }

            if (CurrentObdDongle != null) {
                if (CurrentObdDongle.Id == e.Device.Id)
                {
                    this.CurrentObdDongle = null;
                    try
                    {
                        // Stops the per-GPS-update OBD polling that
                        // ConnectDefaultObdDeviceAndStartUpdates subscribed.
                        MessagingCenter.Unsubscribe<object>(this, "GPS_UPDATE");

                        if (this.ObdChar != null)
                        {
                            this.ObdChar.ValueUpdated -= this.DecodeObd;
                            this.ObdChar = null;
                        }

                        // Uses the same desiredConnection flag as the motion dongle, so either
                        // connect call enables OBD reconnection, and StopAccelUpdates disables
                        // both.
                        if (this.desiredConnection)
                        {
                            this.ConnectDefaultObdDeviceAndStartUpdates();
                        }

                        DependencyService.Get<ILocalNotification>()
                            .RaiseLocalNotification(
                                NotificationClass.Debug,
                                "Norderio Tracker",
                                "OnDeviceDisconnected " + e.Device.Name);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("OnDeviceDisconnected: " + ex.Message);
                    }
                }
            }
        }

        #endregion API

        #region Specializers

        /**
         * Stop accelerometer updates
         */
        public async void StopAccelUpdates()
        {
            // Also clears the stored OBD device ID, so the next OBD connect finds the dongle again
            // through discovery by name.
            Settings.PairedExternalObdDeviceId = "";
            // Cleared before any disconnect, so OnDeviceDisconnected does not reconnect.
            this.desiredConnection = false;
            MessagingCenter.Unsubscribe<object>(this, "GPS_UPDATE");
            Log.Debug("NorderioBLE: StopAccelUpdates");
            // The BLE work is queued to the main thread and this method returns at once; errors in
            // the whole sequence are reported to the logger, not thrown.
            Device.BeginInvokeOnMainThread(async () =>
                                           {
                                               try
                                               {
                                                   try
                                                   {
                                                       // A failure to stop notifications is ignored, so the
                                                       // disconnect below still happens.
                                                       if (this.AccelChar != null)
                                                       {
                                                           await this.AccelChar.StopUpdatesAsync();
                                                           this.AccelChar.ValueUpdated -= this.DecodeAccelerometer;
                                                           this.AccelChar = null;
                                                       }
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       // do nothing
                                                   }

                                                   await Task.Delay(100);

                                                   // CurrDongle is not cleared here;
                                                   // OnDeviceDisconnected clears it when the adapter
                                                   // reports the disconnect.
                                                   if (this.CurrDongle != null)
                                                   {
                                                       await this._bleAdapter.DisconnectDeviceAsync(this.CurrDongle);
                                                   }

                                                   try
                                                   {
                                                       if (this.ObdChar != null)
                                                       {
                                                           await this.ObdChar.StopUpdatesAsync();
                                                           this.ObdChar.ValueUpdated -= this.DecodeObd;
                                                           this.ObdChar = null;
                                                       }
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       // do nothing
                                                   }
                                                   await Task.Delay(100);

                                                   if (this.CurrentObdDongle != null)
                                                   {
                                                       await this._bleAdapter.DisconnectDeviceAsync(this.CurrentObdDongle);
                                                   }

                                               }
                                               catch (Exception e)
                                               {
                                                   this._logger.ReportException(e);
                                               }
                                           });
        }

        /// <summary>
        /// Connects the paired OBD dongle, subscribes to its serial characteristic, resets it and
        /// sets automatic protocol, then polls it on every GPS_UPDATE message. Without a stored ID
        /// it scans for 10 s, then calls itself again if a trip is in progress; by then
        /// OnDeviceDiscovered may have stored the ID. The work is queued to the main thread, and
        /// the method returns at once.
        /// </summary>
        public async void ConnectDefaultObdDeviceAndStartUpdates() {
            Log.Debug("Start ConnectDefaultObdDeviceAndStartUpdates");
           
            // No paired name means no OBD dongle is configured.
            if (String.IsNullOrEmpty(Settings.PairedExternalObdDeviceName))
            {
                return;
            }
            this.desiredConnection = true;

            Device.BeginInvokeOnMainThread(async () => {
                try
                {
                    IDevice localDev;
   
                        if (!String.IsNullOrEmpty(Settings.PairedExternalObdDeviceId))
                        {
                            Log.Debug("ConnectDefaultDeviceAndStartUpdatesOBD-ConnectKnownId");
                            // The connect is cancelled after 20 s; if the cancellation surfaces as
                            // an exception, it reaches the general catch, which clears the stored
                            // ID so the retry scans again.
                            var cts = new CancellationTokenSource();
                            cts.CancelAfter((int)TimeSpan.FromSeconds(20).TotalMilliseconds);
                            localDev = await this._bleAdapter.ConnectToKnownDeviceAsync(Guid.Parse(Settings.PairedExternalObdDeviceId), default(ConnectParameters), cts.Token);
                            Log.Debug("ConnectDefaultDeviceAndStartUpdatesOBD-ConnectKnownId {device}", localDev);
                        }
                        else
                        {
                        LastObdData = DateTime.UtcNow;
                            Log.Debug("Start ConnectDefaultDeviceAndStartUpdatesOBD-DiscoverDevices");
                            this.StartDiscoveringObdDevices(); // Discover and, if approrpiate, connect to device
                            // The 10 s wait gives the scan time to report devices before the
                            // retry.
                            await Task.Delay(10000);
                            if (NorderioCoreLocation.Instance.InTrip)
                            {
                                Log.Debug("Start ConnectDefaultDeviceAndStartUpdatesObd-DiscoverDevices-Connect");
                                ConnectDefaultObdDeviceAndStartUpdates();
                            }
                            return;
                        }

                    // A null device ends the attempt without a retry.
                    if (localDev != null)
                    {
                        if (localDev.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                        {
                            // Refreshed at connect so that WriteObdData's 20 s silence check does
                            // not disconnect on the reset command sent below.
                            LastObdData = DateTime.UtcNow;
                            this.ObdService = await localDev.GetServiceAsync(ObdServiceId);

                            if (this.ObdService != null)
                            {

                                this.ObdChar = await this.ObdService.GetCharacteristicAsync(ObdRs232CharId);

                                if (this.ObdChar != null)
                                {
                                    // DecodeObd is attached before notifications start, so replies
                                    // to the reset command are buffered.
                                    this.ObdChar.ValueUpdated += this.DecodeObd;
                                    await this.ObdChar.StartUpdatesAsync();

                                    // The reset goes first, and the 3 s pause separates it from
                                    // the protocol command.
                                    this.WriteObdData((string)ATCommand.ResetDevice);
                                    await Task.Delay(3000);
                                    this.WriteObdData((string)ATCommand.SetProtocolAuto);

                                    // Unsubscribing first keeps a repeated connect from
                                    // registering a second GPS_UPDATE handler.
                                    MessagingCenter.Unsubscribe<object>(this, "GPS_UPDATE");
                                    MessagingCenter.Subscribe<object>(this, "GPS_UPDATE", (sender) =>
                                                                                          {
                                                                                              this.RequestObdData();
                                                                                          });
                                }
                            }
                        } else {
                            // The device came back but is not connected: the stored ID is dropped,
                            // and after 10 s the method runs again, this time through discovery.
                            // This retry does not check InTrip.
                            Settings.PairedExternalObdDeviceId = "";
                            // Reaching this point means the device is not connected.
                            await Task.Delay(10000);
                            ConnectDefaultObdDeviceAndStartUpdates();
                        }
                    }
                }
                catch (Exception e2)
                {
                    // Any failure, including a failed known-ID connect, clears the stored ID so
                    // the retry after 10 s scans by name; the retry happens only during a trip.
                    Log.Debug("ObdConnection Exception: " + e2.Message);
                    Settings.PairedExternalObdDeviceId = "";
                    await Task.Delay(10000);
                    if (NorderioCoreLocation.Instance.InTrip)
                    {
                        ConnectDefaultObdDeviceAndStartUpdates();
                    }
                }
            });
        }

        /**
         * Connect to the paired dongle (or discover it), start accelerometer updates
         * and read the device information (firmware revision and serial numbers).
         */
        public async void ConnectDefaultDeviceAndStartUpdates(bool attemptFwUpdate = false)
        {
            Log.Debug("Start ConnectDefaultDeviceAndStartUpdates");
            Log.Debug("Bluetooth state is: " + _bluetooth.State);
            // Without a paired name there is nothing to connect to or discover.
            if (String.IsNullOrEmpty(Settings.PairedExternalDeviceName))
            {
                Log.Debug("ConnectDefaultDeviceAndStartUpdates-No-PairedExternalDeviceName");
                return;
            }

            // Stored for this attempt only; the method's own retries call it with the default of
            // false.
            UpdateFirmware = attemptFwUpdate;
            // Bluetooth being off when a connect is requested is reported to the backend as a
            // FraudMessage, and the attempt still goes on.
            if (_bluetooth.State == BluetoothState.Off)
            {
                var props = new Dictionary<string, string>();
                props.Add("BluetoothState", "PoweredOffAtTripStart");
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.FraudMessage, props);
            }

            // Set before the queued work runs, so a disconnect during the attempt triggers a
            // reconnect.
            this.desiredConnection = true;

            Device.BeginInvokeOnMainThread(async () =>
                                           {
                                               try
                                               {
                                                   IDevice localDev;
                                                   // With a stored ID the dongle is connected directly.
                                                   // Otherwise a scan runs for 10 s so
                                                   // OnDeviceDiscovered can store the ID by name, and
                                                   // the method calls itself again during a trip to
                                                   // take this branch.
                                                   if (!String.IsNullOrEmpty(Settings.PairedExternalDeviceId))
                                                   {
                                                       Log.Debug("ConnectDefaultDeviceAndStartUpdates-ConnectKnownId");
                                                       var cts = new CancellationTokenSource();
                                                       cts.CancelAfter((int)TimeSpan.FromSeconds(20).TotalMilliseconds);
                                                       // A timeout here is handled by the
                                                       // TaskCanceledException catch, which keeps the ID;
                                                       // other failures go to the general catch, which
                                                       // clears it.
                                                       localDev = await this._bleAdapter.ConnectToKnownDeviceAsync(Guid.Parse(Settings.PairedExternalDeviceId), default(ConnectParameters), cts.Token);
                                                       Log.Debug("ConnectDefaultDeviceAndStartUpdates-ConnectKnownId {device}", localDev);
                                                   }
                                                   else
                                                   {
                                                       Log.Debug("Start ConnectDefaultDeviceAndStartUpdates-DiscoverDevices");
                                                       this.StartDiscoveringDevices(); // Discover and, if approrpiate, connect to device
                                                       await Task.Delay(10000);
                                                       if (NorderioCoreLocation.Instance.InTrip)
                                                       {
                                                           Log.Debug("Start ConnectDefaultDeviceAndStartUpdates-DiscoverDevices-Connect");
                                                           ConnectDefaultDeviceAndStartUpdates();
                                                       }
                                                       return;
                                                   }

                                                   // A null device ends the attempt without a retry.
                                                   if (localDev != null)
                                                   {
                                                       // Refreshed on connect so PingDongle's 20 s silence
                                                       // check does not disconnect before the first packet
                                                       // arrives.
                                                       this.LastAccelData = DateTime.UtcNow;
                                                       Log.Debug("Start ConnectDefaultDeviceAndStartUpdates-DeviceConnected");
                                                       if (localDev.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                                                       {
                                                           // ConfigureAwait(true) keeps each continuation on
                                                           // the captured context, here the main thread the
                                                           // work was queued to.
                                                           this.AccelService = await localDev.GetServiceAsync(AccelServiceId).ConfigureAwait(true);
                                                           if (this.AccelService != null)
                                                           {
                                                               // MgmtChar carries every control write: this
                                                               // configuration, orientation matrices and pings.
                                                               this.MgmtChar = await this.AccelService.GetCharacteristicAsync(MgmtCharId).ConfigureAwait(true);
                                                               this.AccelChar = await this.AccelService.GetCharacteristicAsync(AccelCharId).ConfigureAwait(true);
                                                               // Configure the dongle
                                                               var cmdArray = new byte[2];
                                                               cmdArray[0] = (byte)'\x0004';
                                                               cmdArray[1] = 0x14; // Setting the accel resolution to full scale
                                                               // Allows one retry; a failed write is logged by
                                                               // WriteData but does not stop setup.
                                                               await WriteData(this.MgmtChar, cmdArray, true, 1).ConfigureAwait(true);

                                                               // The handler is attached before notifications start
                                                               // so that no early packet is missed. If AccelChar is
                                                               // null this throws, and the general catch clears the
                                                               // paired ID. Detaching it first keeps a second connect
                                                               // to the same connection from decoding each packet twice.
                                                               this.AccelChar.ValueUpdated -= this.DecodeAccelerometer;
                                                               this.AccelChar.ValueUpdated += this.DecodeAccelerometer;
                                                               await this.AccelChar.StartUpdatesAsync().ConfigureAwait(true);
                                                           }

                                                           // Get the software version
                                                           var DisService = await localDev.GetServiceAsync(DeviceInfoServiceId).ConfigureAwait(true);

                                                           // Device information is read only when its service
                                                           // is present, and each of its characteristics is
                                                           // optional.
                                                           if (DisService != null)
                                                           {
                                                               var fwRevChar = await DisService.GetCharacteristicAsync(DeviceInfoFwRevCharId).ConfigureAwait(true);
                                                               if (fwRevChar != null)
                                                               {
                                                                   // ReadData is called with no retries, so a failed
                                                                   // read throws into the general catch, which clears
                                                                   // the stored ID.
                                                                   byte[] firmware = await ReadData(fwRevChar, true).ConfigureAwait(true);
                                                                   var firmwareStr = Encoding.UTF8.GetString(firmware, 0, firmware.Length);
                                                                   Log.Debug("NorderioBLE Firmware: " + firmwareStr);
                                                                   this.CurrentDeviceState.FirmwareRevision = firmwareStr;

                                                                   // Only a revision different from the stored one is
                                                                   // reported and stored, so each change is sent once;
                                                                   // the empty value left by DfuCompletedHandler always
                                                                   // differs from a non-empty read.
                                                                   if (this.CurrentDeviceState.FirmwareRevision != Settings.NorderioDongleFirmwareVersion) {
                                                                    var props4 = new Dictionary<string, string>();
                                                                    props4.Add("FirmwareRevisionChanged", this.CurrentDeviceState.FirmwareRevision.ToString());
                                                                       DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.DongleActivity, props4);
                                                                       Settings.NorderioDongleFirmwareVersion = this.CurrentDeviceState.FirmwareRevision;
                                                                   }
                                                                   
                                                               }


                                                               // The hardware and serial strings follow the same
                                                               // report-on-change rule as the firmware revision.
                                                               var hwSerialChar = await DisService.GetCharacteristicAsync(DeviceInfoHwSerialCharId).ConfigureAwait(true);
                                                               if (hwSerialChar != null)
                                                               {
                                                                   byte[] hardware = await ReadData(hwSerialChar, true).ConfigureAwait(true);
                                                                   var hardwareStr = Encoding.UTF8.GetString(hardware, 0, hardware.Length);
                                                                   Log.Debug("NorderioBLE HW Serial: " + hardwareStr);
                                                                   if (hardwareStr != Settings.NorderioDongleDeviceHardwareId) {
                                                                       Settings.NorderioDongleDeviceHardwareId = hardwareStr;
                                                                    var props5 = new Dictionary<string, string>();
                                                                    props5.Add("DeviceHardwareId", hardwareStr);
                                                                       DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.DongleActivity, props5);
                                                                   }
                                                               }

                                                               var serialChar = await DisService.GetCharacteristicAsync(DeviceInfoSerialCharId).ConfigureAwait(true);
                                                               if (serialChar != null)
                                                               {
                                                                   byte[] hardware = await ReadData(serialChar, true).ConfigureAwait(true);
                                                                   var hardwareStr = Encoding.UTF8.GetString(hardware, 0, hardware.Length);
                                                                    Log.Debug("NorderioBLE Serial: " + hardwareStr);
                                                                    if (hardwareStr != Settings.NorderioDongleDeviceSerialId)
                                                                    {
                                                                        Settings.NorderioDongleDeviceSerialId = hardwareStr;
                                                                        var props3 = new Dictionary<string, string>();
                                                                        props3.Add("DeviceSerialId", hardwareStr);
                                                                        DorvaTia.SendUdpMessageToBackend(
                                                                            DorvaTia.UdpMessageType
                                                                                .DongleActivity,
                                                                            props3);
                                                                    }
                                                                                    
                                                           }
                                                       }
                                                       } else {
                                                           // The device was returned but is not in the
                                                           // Connected state: after 10 s the method tries
                                                           // again, keeping the stored ID and without checking
                                                           // for a trip.
                                                           await Task.Delay(10000);
                                                           ConnectDefaultDeviceAndStartUpdates();
                                                       }
                                                   }
                                               }
                                               catch (TaskCanceledException e)
                                               {
                                                   // The 20 s connect attempt timed out: the ID stays and the
                                                   // connect is tried again after 10 s while a trip is in progress.
                                                   await Task.Delay(10000);
                                                   if (NorderioCoreLocation.Instance.InTrip)
                                                   {
                                                       ConnectDefaultDeviceAndStartUpdates();
                                                   }
                                               }
                                               catch (Exception e2)
                                               {
                                                   Log.Debug("Connection Exception: " + e2.Message);

                                                   this._logger.ReportException(e2, "BLE Connection Exception");
                                                   // Clearing the ID makes the retry rediscover the
                                                   // dongle by name.
                                                   Settings.PairedExternalDeviceId = "";
                                                   await Task.Delay(10000);
                                                   if (NorderioCoreLocation.Instance.InTrip)
                                                   {
                                                       ConnectDefaultDeviceAndStartUpdates();
                                                   }
                                               }
                                           });
        }

        /**
         * Configure the device to apply a constant rotation matrix to all reported
         * accelerometer and gyro directions.
         */
        public void SetOrientationDefault()
        {
            // Identity matrix: 2048 in Q5.11 is 1.0, so each axis maps onto itself.
            this.SetOrientationVector((short) NorderioExternalDeviceManager.BIT_TO_G,
                                      (short) 0,
                                      (short) 0,
                                      (short) 0,
                                      (short) NorderioExternalDeviceManager.BIT_TO_G,
                                      (short) 0,
                                      (short) 0,
                                      (short) 0,
                                      (short) NorderioExternalDeviceManager.BIT_TO_G);
        }

        /**
         * Configure the device to apply a constant rotation matrix to all reported
         * accelerometer and gyro directions.
         *
         * Convert to signed Q5.11 given that:
         *  forward-back is +-.096g
         *  left-right is +-.156g
         *  down is 1g (with gravity)
         *  share a 16-bit word to save bits
         */
        public void SetOrientationVector(float fx, float fy, float fz, float sx, float sy, float sz, float ex, float ey, float ez)
        {
            // Each float component is scaled by 2048 and rounded, so -0.25 becomes -512;
            // components must stay within about ±16 to fit in a short.
            this.SetOrientationVector(
                (short) Math.Round(fx * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(fy * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(fz * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(sx * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(sy * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(sz * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(ex * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(ey * NorderioExternalDeviceManager.BIT_TO_G),
                (short) Math.Round(ez * NorderioExternalDeviceManager.BIT_TO_G));
        }

        /**
         * Disconnect the dongle if it's been more than 20 seconds since the
         * last time we received accelerometer data; otherwise send it a ping
         */
        public async void PingDongle()
        {
            // Math.Abs also triggers the disconnect when the clock moves backwards by more than 20
            // s. The disconnect event then clears CurrDongle and, while desiredConnection is set,
            // reconnects.
            if (Math.Abs((DateTime.UtcNow - this.LastAccelData).TotalSeconds) > 20 &&
                this.CurrDongle != null)
            {
                await this._bleAdapter.DisconnectDeviceAsync(this.CurrDongle);
                return;
            }

            // The ping is command byte 3 followed by two zero bytes.
            var cmdArray = new byte[3];
            cmdArray[0] = (byte) '\x0003';
            // Skipped when no dongle is connected or setup did not find the control
            // characteristic.
            if (this.CurrDongle != null && this.MgmtChar != null)
            {
                await WriteData(this.MgmtChar, cmdArray, true, 1);
            }
        }

        /// <summary>
        /// Tries the write up to retries + 1 times; a false result and any exception both count as
        /// a failed attempt. After the last failure it returns without throwing, so callers cannot
        /// tell success from failure.
        /// </summary>
        private static async Task WriteData(ICharacteristic characteristic, byte[] data, bool logEnable = true, int retries = 1)
        {
            int retry = 0;
            var dataWritten = false;
            do
            {
                if (logEnable)
                {
                    if (retry == 0)
                    {
                        Log.Debug("Write data... ({0})", BitConverter.ToString(data));
                    }
                    else
                    {
                        Log.Debug("Write data... ({0}) Retry #{1}", BitConverter.ToString(data), retry);
                    }
                }

                try
                {
                    // WithTimeout limits each attempt to 2000 ms.
                    if (!await characteristic.WriteAsync(data).WithTimeout(2000))
                    {
                        throw new Exception("Write failed");
                    }
                    dataWritten = true;
                }
                catch (Exception ex)
                {
                    // With retries = 1, the first failure sets retry to 1 and loops, and the
                    // second failure returns.
                    if (retry >= retries)
                    {
                        return;
                    }
                    retry++;
                }

            } while (!dataWritten);
            // Reached only after a successful write.
            if (logEnable)
            {
                Log.Debug("Data written");
            }
        }

        /**
         * Configure the device to apply a constant rotation matrix to all reported
         * accelerometer and gyro directions. As of revision R, invert the forward-back
         * and left-right axes to extract linear velocity
         *
         * Convert to signed Q5.11 given that:
         *  forward-back is +-.096g
         *  left-right is +-.156g
         *  down is 1g (with gravity)
         *  share a 16-bit word to save bits
         */
        public async void SetOrientationVector(short fx,
                                               short fy,
                                               short fz,
                                               short sx,
                                               short sy,
                                               short sz,
                                               short ex,
                                               short ey,
                                               short ez)
        {
            // Layout: one command byte, then nine 16-bit values in the order forwards, sideways,
            // earth (x, y, z of each), for 1 + 9 × 2 = 19 bytes.
            var orientationMatrix = new byte[19];
            orientationMatrix[0] = (byte) '\x0001';
            // Low byte then high byte of each value: 2048 (0x0800) gives 0x00 then 0x08, and -512
            // (0xFE00) gives 0x00 then 0xFE.
            orientationMatrix[1] = (byte) fx;
            orientationMatrix[2] = (byte) (fx >> 8);
            orientationMatrix[3] = (byte) fy;
            orientationMatrix[4] = (byte) (fy >> 8);
            orientationMatrix[5] = (byte) fz;
            orientationMatrix[6] = (byte) (fz >> 8);
            orientationMatrix[7] = (byte) sx;
            orientationMatrix[8] = (byte) (sx >> 8);
            orientationMatrix[9] = (byte) sy;
            orientationMatrix[10] = (byte) (sy >> 8);
            orientationMatrix[11] = (byte) sz;
            orientationMatrix[12] = (byte) (sz >> 8);
            orientationMatrix[13] = (byte) ex;
            orientationMatrix[14] = (byte) (ex >> 8);
            orientationMatrix[15] = (byte) ey;
            orientationMatrix[16] = (byte) (ey >> 8);
            orientationMatrix[17] = (byte) ez;
            orientationMatrix[18] = (byte) (ez >> 8);
            // Without a control characteristic nothing is sent, but the windows are still cleared
            // below.
            if (this.MgmtChar != null)
            {
                await WriteData(this.MgmtChar, orientationMatrix, true, 1);
            }

            // Clearing runs only after the awaited write completes, so samples added during the
            // write are discarded as well.
            this.straightLineAccel.Clear();
            this.allAccel.Clear();
        }

        /**
         * Helper method for reading an attribute
         * <param cref="characteristic">the characteristic to read from</param>
         * <returns>the read data <see cref="byte[]"/></returns>
         */
        private static async Task<byte[]> ReadData(ICharacteristic characteristic, bool logEnable = true, int retries = 0)
        {
            // Loops until a read returns non-null; only exceptions count against retries, and with
            // the default of zero the first exception propagates.
            byte[] data = null;
            int retry = 0;
            do
            {
                if (logEnable)
                {
                    if (retry == 0)
                    {
                        Log.Debug("Read data... ");
                    }
                    else
                    {
                        Log.Debug("Read data... Retry #{0}", retry);
                    }
                }

                try
                {
                    data = await characteristic.ReadAsync();
                }
                catch (Exception e)
                {
                    // Rethrows the original exception with its stack trace.
                    if (retry >= retries)
                    {
                        throw;
                    }

                    retry++;
                }

            } while (data == null);


            // BitConverter.ToString logs the bytes as dash-separated hex pairs.
            if (logEnable)
            {
                Log.Debug("Data read ({0})", BitConverter.ToString(data));
            }

            return data;
        }

        /// <summary>
        /// Sends a text command to the OBD dongle, or disconnects it instead when no data arrived
        /// for over 20 s; a failed write also disconnects. The disconnect event then does the
        /// cleanup and reconnection.
        /// </summary>
        public async void WriteObdData(string message)
        {
            if (Math.Abs((DateTime.UtcNow - LastObdData).TotalSeconds) > 20 &&
                this.CurrentObdDongle != null)
            {
                await this._bleAdapter.DisconnectDeviceAsync(this.CurrentObdDongle);
                return;
            }

            if (this.ObdChar == null)
            {
                return;
            }
            Log.Debug("WriteObdData " + message);

            // The whole message goes out as UTF-8 bytes in a single write.
            if (!await this.ObdChar.WriteAsync(UTF8Encoding.UTF8.GetBytes(message)))
            {
                if (this.CurrentObdDongle != null)
                {
                    await this._bleAdapter.DisconnectDeviceAsync(this.CurrentObdDongle);
                }
            }

            // Logged after a failed write as well.
            Log.Debug("WriteObdData Complete " + message);
        }

        /// <summary>
        /// Called on each GPS_UPDATE message; only engine RPM is requested.
        /// </summary>
        public void RequestObdData()
        {
            if (this.ObdChar == null)
            {
                return;
            }
            this.RequestData<EngineRPM>();
        }

        /// <summary>
        /// Resolves the PID for T through ObdDecoder and sends a current-data request for it; T
        /// must be a data class with a parameterless constructor.
        /// </summary>
        public virtual void RequestData<T>() where T : class, IOBDData, new()
        {
            Log.Debug("Requesting Type " + typeof(T).Name + " ...");
            this.RequestData(ObdDecoder.ResolvePid<T>());
        }

        /// <summary>
        /// Waits up to 40 ms for the prompt. Each successful wait resets the event, so the next
        /// request needs a fresh prompt from DecodeObd, and a request without one is dropped, not
        /// queued.
        /// </summary>
        protected virtual void RequestData(byte pid)
        {

            if (!this._hasPrompt.WaitOne(40))
            {
                Log.Debug("Requesting PID  - no prompt");
                return;
            }
            Log.Debug("Requesting PID " + pid.ToString("X2") + " ...");
            byte OBD_MODE_SHOW_CURRENT_DATA = 1;
            // The request is the mode and the PID, each as two-digit hex, then CR LF: PID 0x05
            // gives 0105 followed by CR LF.
            this.WriteObdData(OBD_MODE_SHOW_CURRENT_DATA.ToString("X2") + pid.ToString("X2") + "\r\n");
        }
        #endregion Specializers

        #region Internal

        /**
         * Decode a data message from the OBD device into lines and
         * track the command prompt.
         */
        public void DecodeObd(object sender, CharacteristicUpdatedEventArgs e)
         {
            // Every notification counts as OBD activity for WriteObdData's 20 s check.
            LastObdData = DateTime.UtcNow;
            var characteristic = e.Characteristic;
            Log.Debug("NorderioBLE OBD Raw String: " + characteristic.StringValue);
            int count = characteristic.Value.Count();
            for (int i = 0; i < count; i++) {
                // Each byte is taken as one character, so only single-byte text is handled.
                char c = (char)characteristic.Value[i];
                switch (c)
                {
                    // NUL and LF are dropped; CR alone ends a line.
                    case (char)0:
                        break;
                    case '\n':
                        break;
                    case '\r':
                        // The buffer persists between calls, so a line split over several
                        // notifications is joined: notifications AB and C followed by CR give the
                        // single line ABC.
                        this.FinishLine();
                        break;
                    case '>':
                        // The prompt releases the wait in RequestData and is not stored in the
                        // line.
                        this._hasPrompt.Set();
                        break;
                    default:
                        this._lineBuffer.Append(c);
                        break;
                }
            }

        }

        private void FinishLine()
        {
            var line = this._lineBuffer.ToString();
            // Cleared before decoding, so a decode failure cannot leave text behind for the next
            // line.
            this._lineBuffer.Clear();

            try {
                // DecodeObd never buffers CR or LF, so the split gives the whole line as its only
                // element.
                var lines = line.Split(new[] {"\r\n", "\n"}, StringSplitOptions.None);
                foreach (var singleline in lines)
                {
                    // Lines that do not decode give null or throw, and both cases are ignored;
                    // only EngineRPM results are kept.
                    var data = ObdDecoder.DecodeObdMessage(singleline);
                    if (data != null && data.GetType() == typeof(EngineRPM))
                    {
                        this.LatestObdData_EngineRpm = (EngineRPM)data;
                        Log.Debug("NorderioBLE Engine RPM: " + this.LatestObdData_EngineRpm.Rpm);
                    }
                }
            } catch (Exception e) {
                // Do nothing
            }
        }

        /// <summary>
        /// Raw clock value of the latest motion packet.
        /// </summary>
        private int lastClock = 0;

        /**
         * Decode a data message from the dongle and
         * raise the internal event to notify anyone who's listening.
         */
        public void DecodeAccelerometer(object sender, CharacteristicUpdatedEventArgs e)
        {
            
            // Set first, so even a packet that fails to decode keeps PingDongle from
            // disconnecting.
            this.LastAccelData = DateTime.UtcNow;
            // Packet layout read below: bytes 0–3 a 32-bit clock, byte 4 flags, bytes 5–10 three
            // 16-bit accelerations and bytes 11–16 three 16-bit gyro values, all in the platform's
            // byte order through BitConverter; a packet shorter than 17 bytes throws and is
            // dropped by the catch.
            var characteristic = e.Characteristic;
            try
            {

                // Read the microsecs the last accel sample had
                var ticks = BitConverter.ToInt32(characteristic.Value, 0);

                this.lastClock = ticks;

                // The first packet after a connect, when sensorClock was reset to 0, anchors the
                // device clock to the phone's current UTC time.
                if (this.sensorClock == 0)
                {
                    this.sensorClock = ticks;
                    this.sensorClockStart = DateTime.UtcNow;
                }

                // Each tick counts as 10 ms: with an anchor of 1000 and a clock of 1500, relTicks
                // is 500 and the timestamp falls 5 s after the anchor time.
                int relTicks = (ticks - this.sensorClock);
                DateTime sensorTimestamp = this.sensorClockStart.AddMilliseconds(relTicks * 10);

                // Gather flags
                var header = characteristic.Value[4];

                // Gather signed acceleration
                var axShort = BitConverter.ToInt16(characteristic.Value, 5);
                var ayShort = BitConverter.ToInt16(characteristic.Value, 7);
                var azShort = BitConverter.ToInt16(characteristic.Value, 9);

                // Scaled to a ±16 g range: a raw 16384 gives 16384 / 32767 × 16 = 8.0002 after
                // rounding to four places.
                var ax = Math.Round(axShort / (double)32767 * 16, 4);
                var ay = Math.Round(ayShort / (double)32767 * 16, 4);
                var az = Math.Round(azShort / (double)32767 * 16, 4);

                // Gather signed gyro
                var gxShort = BitConverter.ToInt16(characteristic.Value, 11);
                var gyShort = BitConverter.ToInt16(characteristic.Value, 13);
                var gzShort = BitConverter.ToInt16(characteristic.Value, 15);

                // Scaled to a ±245 range: a raw 32767 gives 245, and a raw -16384 gives -122.5037.
                var gx = Math.Round(gxShort / (double)32767 * 245, 4);
                var gy = Math.Round(gyShort / (double)32767 * 245, 4);
                var gz = Math.Round(gzShort / (double)32767 * 245, 4);
                
                // Split out for easier analysis
                var sampleInfo = new SensorDataAvailableEventArgs()
                                 {
                                     RawTimestamp = ticks,
                                     Timestamp = sensorTimestamp,
                                     AccelX = ax,
                                     AccelY = ay,
                                     AccelZ = az,
                                     GyroX = gx,
                                     GyroY = gy,
                                     GyroZ = gz,
                                     IsOrientated = (header & 1) != 0,
                                     IsAverage = (header & 2) != 0,
                                     IgnOn = (header & 4) == 4,
                                     IsHighG = (header & 128) == 128
                                 };

                // Flag bits are 1 orientated, 2 average, 4 ignition on and 128 high g, so header
                // 0x05 is an orientated sample with the ignition on. Average packets update only
                // the device state and the diagnostics, and are not raised as sensor data.
                if (sampleInfo.IsAverage)
                {
                    this.CurrentDeviceState.LatestAverageData = sampleInfo;

                    Log.Verbose("Dongle AverageData Updated {LatestAverageData}", sampleInfo);
                    Log.Verbose("Dongle  StraightLine Sample Count: " + this.straightLineAccel.Count);

                    // The statistics read the straight-line window that AddAccelerometerSample
                    // fills.
                    if (this.straightLineAccel.Count > 0)
                    {
                        Log.Verbose("Dongle  StraightLine Avg X: " + this.straightLineAccel.Average(x => x.AccelX));
                        Log.Verbose("Dongle  StraightLine Min X: " + this.straightLineAccel.Min(x => x.AccelX));
                        Log.Verbose("Dongle  StraightLine Max X: " + this.straightLineAccel.Max(x => x.AccelX));

                        Log.Verbose("Dongle  StraightLine Avg Y: " + this.straightLineAccel.Average(x => x.AccelY));
                        Log.Verbose("Dongle  StraightLine Min Y: " + this.straightLineAccel.Min(x => x.AccelY));
                        Log.Verbose("Dongle  StraightLine Max Y: " + this.straightLineAccel.Max(x => x.AccelY));
                        
                        if (this.straightLineAccel.Count > 50 &&
                            this.straightLineAccel.Average(x => x.AccelX) < .05f)
                        {
                            Log.Verbose("Suspect dongle not aligned");
                        }
                    }
                } else {
                    // Regular samples become the latest reading and are raised to subscribers
                    // synchronously inside this handler.
                    this.CurrentDeviceState.LatestSensorData = sampleInfo;
                    this.SensorDataAvailable(this, sampleInfo);
                }
            }
            catch (Exception ex)
            {
                // Decode errors, such as a short packet, are logged and the packet is skipped.
                Log.Debug("DecodeAccelerometer: " + ex.Message);
            }
        }
        #endregion Internal
    }
}
