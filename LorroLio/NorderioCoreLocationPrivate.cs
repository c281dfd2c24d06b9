/*
 * Tracks trips from three event sources wired in the constructor: GPS fixes, dongle sensor samples
 * and handset motion samples. While CurrentTrip is set, each source buffers into its own list, and
 * the lists are flushed to TrackingDatabase in batches. HandleLocationChanged uses a rolling speed
 * average to decide when to start a trip and keeps pushing out the inactivity timer that ends it.
 * AttemptStop and the dongle ignition state shorten that timer, and its expiry calls StopTrip.
 * StartTrip and StopTrip run under the static lock from Lock(), which HandleSensorChanged also
 * holds. High-G dongle samples open a crash window that is flushed, tagged and uploaded once
 * samples run more than 30 s past the last one.
 */
namespace LorroLio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Plugin.Battery;
    using LorroLio.DataAccess;
    using LorroLio.Helpers;
    using LorroLio.Services;
    using Xamarin.Forms;

    internal class NorderioCoreLocationPrivate
    {
        /// <summary>
        /// Milliseconds that Lock() waits in Monitor.TryEnter before throwing TimeoutException;
        /// 20000 is 20 s.
        /// </summary>
        private const int LockTime = 20000;
        /// <summary>
        /// Base inactivity period. ResetLastSignificantMovementTimer and AttemptStop multiply it by
        /// 1000 to get the timer interval, so 240 gives 240000.
        /// </summary>
        private int locationChangeTimeout = 240;

        /// <summary>
        /// Static, so one lock is shared by every instance. Monitor is re-entrant, so code already
        /// holding it can call Lock() again without waiting.
        /// </summary>
        private static readonly object syncObject = new object();

        /// <summary>
        /// Running trip distance in metres, summed fix to fix in HandleLocationChanged and divided
        /// by 1000 for CurrentTrip.DistanceKm and CompleteTrip.
        /// </summary>
        public double TripOdo = 0;
        /// <summary>
        /// Last accepted fix. HandleLocationChanged measures the new fix's distance and age from it
        /// and replaces it on most paths.
        /// </summary>
        public GpsPosition CurrentPosition;

        /// <summary>
        /// Trip fixes not yet saved; they are flushed by CommitTripData, HandleSensorChanged and
        /// StopTrip.
        /// </summary>
        private List<GpsPosition> TripData;
        private List<SensorData> TripSensorData;
        private List<HandsetSensorData> TripHandsetSensorData;
        /// <summary>
        /// Inactivity timer. Its expiry calls LastSignificantMovementTimerElapsed, which stops the
        /// trip unless the dongle reports ignition on.
        /// </summary>
        private IAdvancedTimer SignificantLocationChangeTimer;
        private TrackingDatabase trackingDb;
        private readonly KalmanFilterSpeedHeading _filterService;
        internal INorderioLocationManager _locMgr;
        private IDeviceMotionService _motionMgr;
        /// <summary>
        /// True from AttemptAutoStart until a trip starts or the timer expires. While set,
        /// HandleLocationChanged can start a trip without the AutoStartTracking setting, once speed
        /// qualifies.
        /// </summary>
        private bool autostarting = false;
        /// <summary>
        /// Written onto the first trip fix as its Key/Value pair, then cleared, so only that one
        /// fix carries it.
        /// </summary>
        private AutoStartReason autostartReason = AutoStartReason.None;

        /// <summary>
        /// UTC start of the current trip; MinValue outside a trip.
        /// </summary>
        public System.DateTime startedAt = System.DateTime.MinValue;
        /// <summary>
        /// Set by AttemptStop (in a trip) or ManualStopTrip, and stored by CompleteTrip. While it
        /// is not None, timer resets use a tenth of the base period; a fix above 30 kph clears it.
        /// </summary>
        private AutoStopReason StopReason = AutoStopReason.None;

        private static NorderioCoreLocationPrivate instance;

        /// <summary>
        /// Raised inside StartTrip's lock; a handler that sets AbortTripStart cancels the start.
        /// </summary>
        public event EventHandler<TripStartingEventArgs> tripStarting;

        private NorderioExternalDeviceManager _devMgr = null;
        private HandsetSensorDataManager _handsetSensorMgr = HandsetSensorDataManager.Instance;
        /// <summary>
        /// Last five dongle samples, replayed to the device manager when HandleLocationChanged sees
        /// a sudden speed gain.
        /// </summary>
        private List<SensorData> lastAccels = new List<SensorData>();
        /// <summary>
        /// Last ten handset samples, replayed to the handset manager on the same speed gain.
        /// </summary>
        private List<HandsetSensorData> handsetLastAccels = new List<HandsetSensorData>();
        /// <summary>
        /// Set at trip start. CommitTripData holds dongle writes until INSERT_FREQUENCY_SECONDS
        /// have passed since it.
        /// </summary>
        private DateTime lastSensorSave = DateTime.MinValue;
        /// <summary>
        /// Latched once any dongle sample in the trip reports ignition on; until then, ignition-off
        /// samples never ask for a stop. StartTrip clears it.
        /// </summary>
        bool SensorIgnDetected = false;

        /// <summary>
        /// Dongle sample handler. It does nothing outside a trip. It holds the lock that StartTrip
        /// and StopTrip take, and the dongle buffer's, so CurrentTrip is non-null for the whole
        /// body and no sample is added while another thread flushes the buffer.
        /// </summary>
        internal void HandleSensorChanged(object sender, SensorDataAvailableEventArgs e)
        {            
            lock (syncObject)
            lock (TripSensorData)
            if (InTrip)
            {
                var sensorData = new SensorData
                {
                    Timestamp = e.Timestamp.Ticks,
                    AccelX = e.AccelX,
                    AccelY = e.AccelY,
                    AccelZ = e.AccelZ,
                    GyroX = e.GyroX,
                    GyroY = e.GyroY,
                    GyroZ = e.GyroZ,
                    IsOrientated = false,
                    IsHighG = false,
                    IgnOn = e.IgnOn
                };

                // Latches once per trip. The sample that sets it is also the first one the
                // ignition stop check below applies to.
                if (!SensorIgnDetected)
                    if (sensorData.IgnOn)
                        SensorIgnDetected = true;

                // One-shot request: the device manager resets its orientation and the setting is
                // cleared, so this runs once per request.
                if (Settings.ResetOrientation)
                {
                    _devMgr.SetOrientationDefault();
                    Settings.ResetOrientation = false;
                }

                // A missing or zero-timestamp lastAccel, as after StartTrip, is replaced by this
                // sample, so the first comparison below is the sample with itself.
                if (lastAccel == null || lastAccel.Timestamp == 0)
                {
                    lastAccel = sensorData;
                }

                // Two consecutive ignition-off samples ask for a stop with a 30000 cap. Otherwise
                // the timer is reset whenever less than 30000 remains. That reset reads lastAccel,
                // still the previous sample here, and uses six times the base period when it is
                // under 4 s old with ignition on.
                if (SensorIgnDetected)
                {
                    if (!lastAccel.IgnOn && !sensorData.IgnOn)
                    {
                        AttemptStop(AutoStopReason.NorderioBeaconIgnOff);
                    }
                    else
                    {
                        if (SignificantLocationChangeTimer.TimeLeft < 30000)
                            ResetLastSignificantMovementTimer(false);
                    }
                }


                // Updated before storage, so the next sample and the timer code compare against
                // this one.
                lastAccel = sensorData;

                // Oriented samples are only stored; raw samples are also fed to the device
                // manager. Both skip a timestamp already buffered, a linear scan of at most about
                // 121 entries, since the buffer is flushed above 120.
                if (e.IsOrientated)
                {
                    var orientatedData = sensorData;
                    orientatedData.IsOrientated = e.IsOrientated;
                    orientatedData.IsHighG = e.IsHighG;

                    if (TripSensorData.Where(x => x.Timestamp == orientatedData.Timestamp).FirstOrDefault() == null)
                    {
                        TripSensorData.Add(orientatedData);
                    }
                }
                else
                {
                    sensorData.IsHighG = e.IsHighG;

                    if (TripSensorData.Where(x => x.Timestamp == sensorData.Timestamp).FirstOrDefault() == null)
                    {
                        _devMgr.AddAccelerometerSample(sensorData, false);
                        TripSensorData.Add(sensorData);
                    }
                }
                // Every sample enters the five-sample window, including ones skipped above as
                // duplicate timestamps.
                lastAccels.Add(sensorData);
                if(lastAccels.Count > 5)
                {
                    lastAccels.RemoveAt(0);
                }

                // Lock() re-enters syncObject, already held here. The first high-G sample of a
                // window fixes its start time and a new crash id; each later one moves the end
                // time and is tagged with that id.
                if (e.IsHighG)
                {
                    using (Lock())
                    {
                        if (FirstCrashSampleTime == DateTime.MinValue)
                        {
                            FirstCrashSampleTime = e.Timestamp;
                            CurrentCrashId = System.Guid.NewGuid();
                            Serilog.Log.Verbose("HighG Detected.  FirstCrashSampleTime: " + FirstCrashSampleTime + " CurrentCrashId: " + CurrentCrashId);
                        }
                    }

                    LastCrashSampleTime = e.Timestamp;
                    e.CrashId = CurrentCrashId;
                }

                if (LastCrashSampleTime != DateTime.MinValue)
                {
                    // The window closes on the first sample more than 30 s after the last
                    // high-G sample.
                    TimeSpan diff = e.Timestamp - LastCrashSampleTime;


                    // Example: the last high-G sample is at 10:00:00 and a sample arrives at
                    // 10:00:31, giving 31 s, which closes the window. Math.Abs also closes it for
                    // a sample stamped more than 30 s earlier.
                    if (Math.Abs(diff.TotalSeconds) > 30)
                    {
                        Serilog.Log.Verbose("LastCrashSampleTime expired for CurrentCrashId: " + CurrentCrashId);
                        try
                        {
                            // Flushes all buffered fixes and sensor samples before tagging and
                            // reporting, so the crash times fall inside data already saved.
                            var sensorDataWritten = CommitTripData(true);
                            // Marks stored data between the first and last high-G times with the
                            // crash id.
                            trackingDb.SetCrashIdForTime(CurrentCrashId, FirstCrashSampleTime, LastCrashSampleTime);


                            Dictionary<string, string> jsonObject = new Dictionary<string, string>();
                            jsonObject.Add("CrashEventTime", LastCrashSampleTime.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz"));
                            // The trip id is added only when a trip exists and its id is not
                            // empty.
                            if(CurrentTrip!=null)
                            if (CurrentTrip.TripId != Guid.Empty)
                            {
                                jsonObject.Add("CrashEventTripId", CurrentTrip.TripId.ToString());
                            }
                            jsonObject.Add("CrashId", CurrentCrashId.ToString());

                            LorroLio.DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.DongleActivity, jsonObject);
                            // Runs on a pool thread after the finally block below has cleared the
                            // crash fields, so it is handed their values.
                            var crashTripId = CurrentTrip.TripId;
                            var crashId = CurrentCrashId;
                            var firstCrashSampleTime = FirstCrashSampleTime;
                            var lastCrashSampleTime = LastCrashSampleTime;
                            // The catch below sees only failures up to Task.Run; exceptions inside
                            // the upload stay in the returned task.
                            Task.Run(async () =>
                            {
                                // The crash upload reads the high-G samples back from the files just written.
                                await sensorDataWritten;
                                await LorroLio.DorvaTia.SendCrashData(crashTripId, crashId, this.startedAt, firstCrashSampleTime, lastCrashSampleTime);
                            });

                        }
                        catch (Exception tasksEx)
                        {
                            Serilog.Log.Error(tasksEx, "crash Exception");
                            _logger.ReportException(tasksEx);
                        }
                        finally
                        {
                            // The crash fields are cleared whether or not reporting succeeded, so
                            // the next high-G sample opens a new window.
                            Serilog.Log.Verbose("Unset FirstCrashSampleTime");
                            LastCrashSampleTime = DateTime.MinValue;
                            FirstCrashSampleTime = DateTime.MinValue;
                            CurrentCrashId = null;
                        }
                    }
                }

                // Unlike CommitTripData, this flush ignores INSERT_FREQUENCY_SECONDS: the 121st
                // buffered sample writes the whole buffer at once.
                if (TripSensorData.Count > 120)
                {
                    GC.Collect();
                    lock (TripSensorData)
                    {                        
                        trackingDb.InsertTripSensorData(CurrentTrip.TripId, TripSensorData);
                        TripSensorData.Clear();
                    }
                }

                // GPS fixes are also flushed here at more than 60, with the battery percentage
                // stamped on the first fix of the batch; CommitTripData's GPS flush does not stamp
                // it.
                if (TripData.Count > 60)
                {
                    if (TripData.FirstOrDefault() != null)
                        TripData.FirstOrDefault().BatteryPercent = Plugin.Battery.CrossBattery.Current.RemainingChargePercent;


                    lock (TripData)
                    {
                        trackingDb.InsertTripData(TripData);
                        TripData.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Handset motion handler. It does not take syncObject, so only the per-list locks guard
        /// it, and outside a trip every sample is dropped.
        /// </summary>
        internal void HandleHandsetSensorChanged(object sender, IHandsetMotionEventArgs e)
        {
            if (!InTrip)
            {
                return;
            }

            // Recent raw samples, capped at ten by dropping the oldest.
            handsetLastAccels.Add(e.sensorData);
            if (handsetLastAccels.Count > 10)
            {
                handsetLastAccels.RemoveAt(0);
            }

            HandsetSensorData sensorData = e.sensorData; 
            
            // Once the manager has an orientation, each sample is rotated by it and stored as
            // oriented. Before that, raw samples are stored and also fed to the manager.
            if (_handsetSensorMgr.IsCurrentlyOrientated())
            {
                sensorData = _handsetSensorMgr.OrientateHandsetSensorData(e.sensorData);
                sensorData.IsOrientated = true;
                TripHandsetSensorData.Add(sensorData);

                // Drift check, starting 30 s after the last orientation: each time the buffer
                // count reaches a multiple of 150, the last 150 samples are averaged. A mean X
                // acceleration outside ±0.15, such as 0.2, resets the manager's orientation.
                if (DateTime.UtcNow.Subtract(_handsetSensorMgr.LastOrientationDate).TotalSeconds > 30)
                {
                    if (TripHandsetSensorData.Count % 150 == 0)
                    {
                        int maxSkip = 150;
                        var avgX = TripHandsetSensorData
                                    .Skip(Math.Max(0, TripHandsetSensorData.Count() - maxSkip))
                                    .Average(n => n.AccelX);
                        var avgY = TripHandsetSensorData
                                     .Skip(Math.Max(0, TripHandsetSensorData.Count() - maxSkip))
                                     .Average(n => n.AccelY);
                        var avgZ = TripHandsetSensorData
                                    .Skip(Math.Max(0, TripHandsetSensorData.Count() - maxSkip))
                                    .Average(n => n.AccelZ);

                        
                            if (avgX < -0.15 || avgX > 0.15)
                            {
                                _handsetSensorMgr.ResetOrientation();
                            }
                    }
                }
            }
            else
            {
                _handsetSensorMgr.AddAccelerometerSample(sensorData, false);
                TripHandsetSensorData.Add(sensorData);
            }



            // Flushes at 1001 samples, and StopTrip writes the rest. After each flush the count
            // used by the drift check above starts again from zero.
            lock (TripHandsetSensorData)
            {
                if (TripHandsetSensorData.Count > 1000)
                {
                    trackingDb.InsertTripHandsetData(CurrentTrip.TripId, TripHandsetSensorData);
                    TripHandsetSensorData.Clear();
                }
            }
        }

        /// <summary>
        /// Set by StartTrip when the stored latest firmware build is greater than the dongle's.
        /// HandleLocationChanged clears it when it triggers the update, so the update fires once
        /// per trip at most.
        /// </summary>
        public bool DongleFirmwareNeedsUpdate { get; private set; }

        /// <summary>
        /// Registers itself as the singleton, creates empty buffers and a new timer instance, then
        /// subscribes the three handlers; events can arrive from then on, before any trip.
        /// </summary>
        public NorderioCoreLocationPrivate()
        {
            _logger = DependencyService.Get<ILoggingService>();

            Serilog.Log.Debug("Starting NorderioCoreLocation");
            instance = this;
            _devMgr = NorderioExternalDeviceManager.Instance;

            TripData = new List<GpsPosition>();
            TripSensorData = new List<SensorData>();
            TripHandsetSensorData = new List<HandsetSensorData>();
            SignificantLocationChangeTimer = DependencyService.Get<IAdvancedTimer>(DependencyFetchTarget.NewInstance);

            // The elapsed callback is bound once here; later code only changes Interval and
            // restarts the timer.
            SignificantLocationChangeTimer.InitTimer(10, LastSignificantMovementTimerElapsed, false);

            trackingDb = TrackingDatabase.Instance;

            _filterService = new KalmanFilterSpeedHeading();

            _locMgr = DependencyService.Get<INorderioLocationManager>();
            _motionMgr = DependencyService.Get<IDeviceMotionService>();


            _locMgr.locationObtained += HandleLocationChanged;
            _motionMgr.dataObtained += HandleHandsetSensorChanged;
            _devMgr.SensorDataAvailable += HandleSensorChanged;


            // Subscribe to a message
            MessagingCenter.Subscribe<object>(this, "SERVER_UPDATE", async (sender) =>
            {
                // SERVER_UPDATE, also sent at the end of StopTrip, runs server communication on a
                // pool thread so the sender is not held up.
                System.Threading.ThreadPool.QueueUserWorkItem(o => DataAccess.TripManagement.PerformServerComms(true, "NorderioCoreLocation-SERVER_UPDATE"));
            });
            
        }

        /// <summary>
        /// Clears the manual-stop time, so the 60 and 120 minute holds on starting no longer apply.
        /// </summary>
        public void ResetManualStopTrip()
        {
            manualStopTime = DateTime.MinValue;
        }
        
        /// <summary>
        /// UTC time of the last manual stop; MinValue means none. AttemptAutoStart refuses for 120
        /// minutes after it, and the speed-based start in HandleLocationChanged for 60.
        /// </summary>
        DateTime manualStopTime = DateTime.MinValue;

        /// <summary>
        /// GPS fix handler. It drops fixes more than 60 s old and averages the speed of fixes from
        /// the last 40 s, starting a trip when that average shows movement. Inside a trip it adds
        /// distance, filters the fix and buffers it. Exceptions are swallowed, and the fix still
        /// becomes CurrentPosition.
        /// </summary>
        internal void HandleLocationChanged(object sender, ILocationEventArgs e)
        {
            // Calls AttemptStop for a trip whose inactivity timer is not running.
            CheckResetTimerIsFunctional();

            // The latest OBD engine speed, when present, is copied onto the fix before it is
            // stored.
            if(_devMgr.LatestObdData_EngineRpm!=null)
            {
                e.position.ObdEngineRpm = _devMgr.LatestObdData_EngineRpm.Rpm.Value;
            }

            var data = e.position;
            try
            {
                Serilog.Log.Debug("NorderioCoreLocation: HandleLocationChanged {InTrip} {Location}", InTrip, e.position);
                // Keeps the last 60 fixes by count, not by time; the 40 s window below is cut from
                // them.
                sixtySecondAverageData.Add(data);
                if (sixtySecondAverageData.Count > 60)
                    sixtySecondAverageData.RemoveAt(0);

                // Fix timestamps are ticks compared with UtcNow; a fix taken 70 s ago gives 70 and
                // is dropped here.
                double timeInterval = (DateTime.UtcNow - new DateTime(data.Timestamp)).TotalSeconds;

                if (e.position.AccuracyMeters > 300)
                    if(InTrip)
                        Serilog.Log.Debug("NorderioCoreLocation: Accuracy Poor {AccuracyMeters} " + e.position.AccuracyMeters);

                if(timeInterval>60)
                {
                    //ignore old intervals
                    Serilog.Log.Debug("NorderioCoreLocation: TimeIntervalTooOld {TimeInterval} " + timeInterval);
                    return;
                }

                double distanceMoved = 0;
                // A previous fix more than 60 s old means movement after a pause, so an autostart
                // is attempted.
                if (CurrentPosition != null)
                {
                    timeInterval = (DateTime.UtcNow - new DateTime(this.CurrentPosition.Timestamp)).TotalSeconds;

                    if (timeInterval > 60)
                    {
                        Serilog.Log.Debug("Movement after timeInterval");
                        // We have moved after a significant period of no movement, do autostart
                        AttemptAutoStart(AutoStartReason.SignificantLocationChange);
                    }
                }
                else
                {
                    Serilog.Log.Debug("Movement null current");
                    // With no previous fix, this one becomes the reference, so the distance below
                    // is 0.
                    CurrentPosition = data;
                }

                distanceMoved = DistanceInMetres(CurrentPosition.Latitude, CurrentPosition.Longitude, data.Latitude, data.Longitude);

                // Outside a trip, a jump of more than 500 m with reported accuracy under 500 m
                // also attempts an autostart. For example, 800 m at 50 m accuracy qualifies, but
                // 800 m at 600 m does not.
                if (!InTrip && !autostarting)
                {
                    if (distanceMoved > 500 && data.AccuracyMeters < 500)
                    {
                        DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Location Change " + Math.Round(distanceMoved) + " " + data.AccuracyMeters);
                        AttemptAutoStart(AutoStartReason.SignificantLocationChange);
                    }
                }

                // Only fixes from the last 40 s count toward the speed average. With none,
                // processing ends here and CurrentPosition is not updated.
                long borderBegin = System.DateTime.UtcNow.AddSeconds(-40).Ticks;
                var velocityData = sixtySecondAverageData.Where(x => x.Timestamp > borderBegin).ToList();

                if (velocityData.Count == 0)
                    return;
                
                double averageVelocity = velocityData.Average(x => x.SpeedKph);

                // Triggers the firmware update when at least 20 recent fixes average more than 65
                // kph.
                if (DongleFirmwareNeedsUpdate && velocityData.Count >= 20 && averageVelocity > 65)
                {
                    DongleFirmwareNeedsUpdate = false;                    
                    DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.StartStop, "Norderio Tracker", "Trigger Firmware Update");
                    _devMgr.TriggerFirmwareUpdate(Guid.Empty);
                }

                // Should we be tracking?
                if (velocityData.Count >= 7 && averageVelocity > 7)
                {
                    // We are moving
                    if (InTrip)
                    {
                        // Moving means at least 7 fixes in the window averaging more than 7 kph.
                        // In a trip, movement pushes the inactivity timer out again, and a fix
                        // over 30 kph also cancels a pending stop reason.
                        ResetLastSignificantMovementTimer(autostarting);
                        if (data.SpeedKph > 30 && StopReason != AutoStopReason.None)
                        {
                            StopReason = AutoStopReason.None;
                        }
                    }
                    else
                    {

                        // A manual stop in the last 60 minutes blocks starting and also skips the
                        // CurrentPosition update.
                        if (manualStopTime > System.DateTime.UtcNow.AddMinutes(-60))
                        {
                            Serilog.Log.Debug("NorderioCoreLocation: manualStopTime {StopTime}", manualStopTime);
                            return;
                        }

                        // Starts when AutoStartTracking is on. During an autostart it also starts
                        // above 20 kph, or above 7 kph for a beacon autostart. With the setting
                        // off and no autostart pending, a moving device only updates
                        // CurrentPosition.
                        if (Settings.AutoStartTracking || (autostarting && (averageVelocity > 20 || autostartReason == AutoStartReason.NorderioBeaconDetected && averageVelocity > 7)))
                        {
                            Serilog.Log.Debug("Calling Start Tracking");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "AutoStart - Calling Start");
                            });
                            // StartTrip clears CurrentPosition, so the next fix becomes the trip's
                            // first reference point.
                            StartTrip();
                            return;
                        }
                        else
                        {
                            Serilog.Log.Debug("Update Current Position");
                            this.CurrentPosition = data;
                            return;
                        }
                    }
                }
                else
                {
                    if (!InTrip)
                    {
                        return;
                    }
                }
                // Only trips get here, since every path above for a device outside a trip returns.
                // The first fix of a trip only sets the reference.
                if (this.CurrentPosition == null)
                {
                    this.CurrentPosition = data;
                    return;
                }

                // Distance is measured from the previous fix; for example, fixes 0.001 degrees of
                // latitude apart add about 111 m.
                this.TripOdo += DistanceInMetres(CurrentPosition.Latitude, CurrentPosition.Longitude, data.Latitude, data.Longitude);
                this.CurrentTrip.DistanceKm = this.TripOdo / 1000.0;

                data.TripOdo = this.TripOdo;

                if (autostartReason != AutoStartReason.None)
                {
                    data.Key = "AutoStartReason";
                    data.Value = autostartReason.ToString();
                    autostartReason = AutoStartReason.None;
                }

                // The filter's output, not the raw fix, is buffered and then becomes
                // CurrentPosition.
                data = _filterService.Apply(data);
                lock (TripData)
                    TripData.Add(data);
                // Writes only when the thresholds in CommitTripData are met.
                CommitTripData();

                // A speed gain of more than 15 * 0.28 = 4.2 over the previous fix, above 5 kph and
                // on the same whole-degree heading, triggers a replay. The recent samples go to
                // both managers with the flag true, and both windows are emptied. Example: 50 to
                // 54.3 kph at headings 90.4 and 90.9.
                if (data.SpeedKph > 5)
                {
                    if (Math.Floor(data.Heading) == Math.Floor(this.CurrentPosition.Heading))
                    {
                        if ((data.SpeedKph) > (this.CurrentPosition.SpeedKph + 15f * 0.28f))
                        {
                            foreach (var accel in lastAccels.ToList())
                            {
                                _devMgr.AddAccelerometerSample(accel, true);
                            }
                            lastAccels.Clear();
                            foreach (var accel in handsetLastAccels.ToList())
                            {
                                _handsetSensorMgr.AddAccelerometerSample(accel, true);
                            }
                            handsetLastAccels.Clear();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached after the in-trip path or an exception; the early returns above skip it.
            this.CurrentPosition = data;
        }

        /// <summary>
        /// Flushes full buffers. Dongle samples are held to at least 60 s after the last save
        /// timestamp; GPS data flushes at more than 60 points. flushAll flushes both at any count.
        /// Returns the write of the dongle samples.
        /// </summary>
        private Task CommitTripData(bool flushAll = false)
        {
            // Stays a completed task when no dongle samples are written, so awaiting it in the
            // crash path returns at once.
            var sensorDataWritten = Task.CompletedTask;

            if (flushAll || lastSensorSave.AddSeconds(NorderioCoreLocation.INSERT_FREQUENCY_SECONDS) < DateTime.UtcNow)
            {
                if (flushAll || TripSensorData.Count > 120)
                {
                    lock (TripSensorData)
                    {
                        // The task from the insert is kept and returned, and the buffer is cleared
                        // right after the call.
                        sensorDataWritten = trackingDb.InsertTripSensorData(CurrentTrip.TripId, TripSensorData);
                        TripSensorData.Clear();
                    }
                }
            }

            if (flushAll || TripData.Count > 60)
            {
                lock (TripData)
                {
                    trackingDb.InsertTripData(TripData);
                    TripData.Clear();
                }
            }
            return sensorDataWritten;
        }

        /// <summary>
        /// Restarts the inactivity timer with a period chosen by state, later rules overriding
        /// earlier ones. From the base 240: autostart gives 360000, and a dongle sample under 4 s
        /// old with ignition on gives 1440000. With ignition off, the period is 30000 or the time
        /// left if smaller. Any stop reason replaces all of these with 24000.
        /// </summary>
        public void ResetLastSignificantMovementTimer(bool autostart)
        {
            var interval = locationChangeTimeout * 1000;

            if (autostart)
            {
                interval = (int)Math.Floor(interval * 1.5);
                Serilog.Log.Debug("ResetLastSignificantMovementTimer-AutoStart: " + interval);
            }
            else
            {
                if (SensorIgnDetected && lastAccel != null)
                {
                    if (Math.Abs(lastAccel.Timestamp - DateTime.UtcNow.Ticks) < TimeSpan.FromSeconds(4).Ticks)
                    {
                        if (lastAccel.IgnOn)
                        {
                            interval = (int)Math.Floor(interval * 6.0);
                            Serilog.Log.Debug("ResetLastSignificantMovementTimer-BeaconSensorIgnOn: " + interval);
                        }

                        if (!lastAccel.IgnOn)
                        {
                            if (SignificantLocationChangeTimer.TimeLeft > 30000f)
                            {
                                interval = 30000;
                                Serilog.Log.Debug("ResetLastSignificantMovementTimer-BeaconSensorIgnOff: " + interval);
                            }
                            else
                            {
                                interval = (int)SignificantLocationChangeTimer.TimeLeft;
                            }
                        }
                    }
                }
            }

            if (StopReason != AutoStopReason.None)
            {
                // Manual Stop - reset at a reduced rate
                interval = (locationChangeTimeout / 10) * 1000;
                Serilog.Log.Debug("ResetLastSignificantMovementTimer-StopReason: " + interval);
            }

            // The remaining time can truncate to 0; it becomes 1 instead.
            if (interval == 0)
                interval = 1;

            SignificantLocationChangeTimer.StopTimer();
            SignificantLocationChangeTimer.Interval = interval;
            SignificantLocationChangeTimer.StartTimer();
        }

        /// <summary>
        /// Called on every fix; any exception here is swallowed.
        /// </summary>
        private void CheckResetTimerIsFunctional()
        {
            try
            {
                if (SignificantLocationChangeTimer == null)
                {
                    Serilog.Log.Debug("CheckResetTimerIsFunctional-TimerIsNull");
                    AttemptStop(AutoStopReason.None);
                }

                if (!SignificantLocationChangeTimer.IsTimerEnabled)
                {
                    if (InTrip)
                    {
                        Serilog.Log.Debug("CheckResetTimerIsFunctional-InTripTimerNotRunningCallingStop");
                        AttemptStop(AutoStopReason.None);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shortens the inactivity timer rather than stopping directly; the stop comes when the
        /// timer expires. Inside a trip, any reason except ignition off is ignored within 3 minutes
        /// of the start.
        /// </summary>
        public void AttemptStop(AutoStopReason stopReason)
        {
            Serilog.Log.Debug("AttemptStop-" + stopReason);

            if (InTrip && stopReason != AutoStopReason.NorderioBeaconIgnOff)
            {
                var timeSinceStart = Math.Abs((System.DateTime.UtcNow - this.CurrentTrip.StartTime).TotalMinutes);
                if (timeSinceStart < 3)
                {
                    Serilog.Log.Debug("AttemptStop-AbortShortTrip");
                    return; // if its been less than 3 mins since we start this trip, abort stop
                }
            }

            // Default cap is 240000; beacon events cap it at 60000 and ignition off at 30000.
            var sensibleTimeInterval = locationChangeTimeout * 1000;
            if (stopReason == AutoStopReason.NorderioBeaconDetected|| stopReason == AutoStopReason.GenericBeaconDetected || stopReason == AutoStopReason.BeaconDisconnect)
            {
                Serilog.Log.Debug("AttemptStop-BeaconEvent");
                sensibleTimeInterval = 60*1000; // if beacon is out of range, override inTrip to speed up the stop trip time
            }

            // Outside a trip the reason is not recorded, but the timer can still be shortened.
            if (InTrip)
            {
                StopReason = stopReason;
            }

            if (stopReason == AutoStopReason.NorderioBeaconIgnOff)
            {
                sensibleTimeInterval = 30000; //if beacon ign is turning off
            }

            // Only shortens: a timer already at or below the cap keeps running untouched. For
            // example, 1440000 with ignition off becomes 30000.
            if (SignificantLocationChangeTimer.Interval > sensibleTimeInterval)
            {
                Serilog.Log.Debug("AttemptStop-SetInterval: " + sensibleTimeInterval);
                SignificantLocationChangeTimer.StopTimer();
                SignificantLocationChangeTimer.Interval = sensibleTimeInterval;
                SignificantLocationChangeTimer.StartTimer();
            }
        }

        /// <summary>
        /// Stops the trip on expiry, unless the latest dongle sample is under 2 s old with ignition
        /// on, in which case the timer restarts. It also abandons a pending autostart, and StopTrip
        /// then turns location updates off even when no trip ran.
        /// </summary>
        private void LastSignificantMovementTimerElapsed(object ob, EventArgs e)
        {
            Serilog.Log.Debug("LastSignificantMovementTimerElapsed EXPIRED");

            if (lastAccel != null)
            {
                if (Math.Abs(lastAccel.Timestamp - DateTime.UtcNow.Ticks) < TimeSpan.FromSeconds(2).Ticks)
                {
                    Serilog.Log.Debug("LastSignificantMovementTimerElapsed StillConnectedToBeacon check ign");
                    if (lastAccel.IgnOn)
                    {
                        Serilog.Log.Debug("LastSignificantMovementTimerElapsed IGN ON Reset Timer");
                        ResetLastSignificantMovementTimer(false);
                        return;
                    }

                }
            }

            if (autostarting && !InTrip)
            {
                Serilog.Log.Debug("LastSignificantMovementTimerElapsed Aborting Autostart");
                autostarting = false;
                DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "AutoStart - Aborted");
            }


            Serilog.Log.Debug("LastSignificantMovementTimerElapsed Calling Stop");
            StopTrip();
        }

        /// <summary>
        /// Checks in order: the AutoStartTracking setting, authentication, already in a trip, and a
        /// manual stop in the last 120 minutes. Passing marks an autostart as pending, and
        /// HandleLocationChanged starts the trip once speed qualifies. A beacon detection with
        /// ForceStartOnBeacon starts it here instead.
        /// </summary>
        public void AttemptAutoStart(AutoStartReason startReason)
        {
            Serilog.Log.Debug("Attempting Autostart - " + startReason);

            if (!Settings.AutoStartTracking)
            {
                Serilog.Log.Debug("Autostart Disabled");
                return;
            }
            if (!DorvaTia.Instance.IsAuthenticated)
            {
                Serilog.Log.Debug("User Not Authenticated");
                return;
            }
            if (InTrip)
            {
                Serilog.Log.Debug("Already In Trip");
                return;
            }

            if (manualStopTime > System.DateTime.UtcNow.AddMinutes(-120))
            {
                Serilog.Log.Debug("Manual Stop at " + manualStopTime);
                return;
            }

            autostarting = true;
            autostartReason = startReason;

            // After a forced start the method continues; if GPS is already on, it returns before
            // the timer is reset.
            if (startReason == AutoStartReason.NorderioBeaconDetected && Settings.ForceStartOnBeacon)
            {
                this.StartTrip(startReason);
            }

            if (_locMgr.GpsIsOn)
            {
                Serilog.Log.Debug("GPS already on, aborting this autostart");
                return;
            }

            // Turns on location updates and gives them 1.5 times the base period, 360000, to show
            // movement before the timer expires and abandons the autostart.
            _locMgr.StartLocationUpdate(startReason);
            ResetLastSignificantMovementTimer(autostarting);
            DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Attempting AutoStart - " + startReason.ToString());
        }

        public string GetStatus()
        {
            if (InTrip)
                return "In Trip";
            else
                return "Not in Trip";
        }

        /// <summary>
        /// Stores the reason for trackingDb.StartTrip and the first trip fix, then starts normally.
        /// </summary>
        public void StartTrip(AutoStartReason startReason)
        {
            Serilog.Log.Debug("NorderioCoreLocation: StartTripWithReason" + startReason);
            autostartReason = startReason;
            StartTrip();
        }

        /// <summary>
        /// Under the lock it checks authentication and the tripStarting veto, resets per-trip state
        /// and creates the trip record, which makes InTrip true. Outside the lock it starts a
        /// one-second timer that lasts as long as the trip. It then checks dongle firmware and
        /// connects the external devices.
        /// </summary>
        public void StartTrip()
        {
            Settings.UseHandsetMotion = true;

            Serilog.Log.Debug("NorderioCoreLocation: StartTrip");
            if (InTrip)
            {
                Serilog.Log.Debug("NorderioCoreLocation StartTrip-Abort in trip already");
                return;
            }

            // Start the GPS
            try
            {
                using (Lock())
                {
                    Serilog.Log.Debug("NorderioCoreLocation: StartTrip-InsideLock");

                    if (!DorvaTia.Instance.IsAuthenticated)
                    {
                        // User is not logged in
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Not Starting - Not Authenticated");
                        });

                        // Returning inside the using block leaves the method, so no per-second
                        // timer or device connection is started.
                        return;
                    }


                    if (tripStarting != null)
                    {
                        TripStartingEventArgs e = new TripStartingEventArgs();
                        tripStarting(this, e);
                        if (e.AbortTripStart)
                        {
                            Serilog.Log.Debug("NorderioCoreLocation StartTrip-Abort due to intercept");
                            return;
                        }
                    }

                    Serilog.Log.Debug("NorderioCoreLocation StartTrip-Go");
                    // Per-trip state is reset before CurrentTrip is assigned, because the handlers
                    // act on a trip as soon as InTrip becomes true.
                    SensorIgnDetected = false;
                    startedAt = System.DateTime.UtcNow;
                    lastSensorSave = System.DateTime.UtcNow;
                    RealtimeStartSent = false;
                    sixtySecondAverageData.Clear();

                    RailCheckComplete = false;
                    ResetManualStopTrip();
                    TripData.Clear();
                    TripSensorData.Clear();
                    this.TripOdo = 0;
                    // An empty sample, so the dongle handler treats its next sample as the first.
                    lastAccel = new SensorData();
                    CurrentPosition = null;
                    CurrentTrip = trackingDb.StartTrip(DateTime.UtcNow, autostartReason);

                    // Starts at the base period, since SensorIgnDetected was just cleared.
                    ResetLastSignificantMovementTimer(false);
                    _locMgr.StartLocationUpdate(AutoStartReason.None); // reason None
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "");
            }

            // Ticks every second while InTrip holds; returning false ends it. It is created even
            // when the block above threw, and then stops on its first tick if no trip exists.
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                // Pings the dongle on even seconds of the clock.
                if (DateTime.UtcNow.Second % 2 == 0)
                {
                    _devMgr.PingDongle();
                }


                MessagingCenter.Send<object>(new object(), "GPS_UPDATE");

                var tripElapsed = (int)Math.Round((DateTime.UtcNow - startedAt).TotalSeconds);


                // The rail check runs once, more than 120 s into the trip, on a pool thread; a
                // rail result stops the trip as a manual stop with that reason.
                if (InTrip && !RailCheckComplete && tripElapsed > 120)
                {
                    RailCheckComplete = true;


                    Task.Factory.StartNew(async () =>
                    {
                        bool isRailTrip = await LorroLio.DataAccess.TripManagement.PerformRailCheck(startedAt);
                        if (isRailTrip)
                        {
                            ManualStopTrip(AutoStopReason.RailTripDetected);
                        }
                    },
                    CancellationToken.None,
                    TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);
                }
                

                if (this.CurrentTrip != null)
                {
                    if (InTrip && !RealtimeStartSent)
                    {
                        RealtimeStartSent = true;
                        LorroLio.DataAccess.TripManagement.RealtimeClientPing(new Dictionary<string, string>()
                        {
                            {"Action", "StartTrip" },
                            {"TripId", this.CurrentTrip.TripId.ToString() }
                        });
                    }

                    // Pings when the rounded elapsed seconds are a multiple of 20, such as 20, 40
                    // or 60.
                    if (InTrip && tripElapsed % 20 == 0)
                    {
                        LorroLio.DataAccess.TripManagement.RealtimeClientPing(new Dictionary<string, string>()
                        {
                            {"Action", "Ping" },
                            {"TripId", this.CurrentTrip.TripId.ToString() }
                        });
                    }
                }

                return InTrip;
            });

            try
            {
                Serilog.Log.Debug("NorderioCoreLocation Confirming Dongle Firmware State");
                // Cleared first, so a parse failure caught below leaves no update flagged. Both
                // versions are read as numbers from fixed offsets of the stored strings.
                DongleFirmwareNeedsUpdate = false;
                long latestDongleFirmware = Int64.Parse(Settings.LatestDongleFirmware.Substring(9));
                long currentDongleFirmware = Int64.Parse(Settings.NorderioDongleFirmwareVersion.Substring(16, 4));
                Serilog.Log.Debug("NorderioCoreLocation LatestDongleFirmwareBuild: " + latestDongleFirmware);
                Serilog.Log.Debug("NorderioCoreLocation NorderioDongleFirmwareVersionBuild: " + currentDongleFirmware);

                if (latestDongleFirmware > currentDongleFirmware)
                {
                    Serilog.Log.Debug("NorderioCoreLocation setting DongleFirmwareNeedsUpdate");
                    DongleFirmwareNeedsUpdate = true;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                _devMgr.ConnectDefaultDeviceAndStartUpdates(false);
                _devMgr.ConnectDefaultObdDeviceAndStartUpdates();

                var notificationManager = DependencyService.Get<ILocalNotification>();
                if (autostarting)
                {
                    notificationManager.RaiseLocalNotification(NotificationClass.StartStop, "Norderio Tracker", "Auto Starting Trip");
                }
                else
                {
                    notificationManager.RaiseLocalNotification(NotificationClass.StartStop, "Norderio Tracker", "Starting Trip");
                }

                // Cleared after the notification text above has used it.
                autostarting = false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("NorderioCoreLocation Exception: " + ex.Message);
                _logger.ReportException(ex, "ExceptionStartingTrip");
            }
        }

        ILoggingService _logger = null;

        public void ManualStopTrip()
        {
            ManualStopTrip(AutoStopReason.Manual);
        }

        /// <summary>
        /// Logout is ignored here. Other reasons record the stop time, which holds off restarts,
        /// and reach CompleteTrip through StopReason.
        /// </summary>
        public void ManualStopTrip(AutoStopReason r)
        {
            if (r == AutoStopReason.Logout)
            {
                return;
            }
            manualStopTime = System.DateTime.UtcNow;
            StopReason = r;
            StopTrip();
        }

        /// <summary>
        /// Ends the trip if there is one, and always turns off location updates and the timer.
        /// Afterwards it forces a server sync by clearing LastServerComms and sending
        /// SERVER_UPDATE.
        /// </summary>
        public void StopTrip()
        {
            Serilog.Log.Debug("StopTrip called");
            _devMgr.StopAccelUpdates();
            Serilog.Log.Debug("StopAccelUpdates called");
            Serilog.Log.Debug("StopTrip Entering Lock");
            try
            {
                using (Lock())
                {
                    Serilog.Log.Debug("StopTrip Inside Lock");
                    // Stop tracking
                    if (InTrip)
                    {
                        Serilog.Log.Debug("Flush Data");
                        // Each buffer is written under its own lock; the lists are cleared only
                        // after CompleteTrip.
                        lock (TripSensorData)
                        {
                            trackingDb.InsertTripSensorData(CurrentTrip.TripId, TripSensorData);
                        }
                        lock (TripHandsetSensorData)
                        {
                            trackingDb.InsertTripHandsetData(CurrentTrip.TripId, TripHandsetSensorData);
                        }
                        lock (TripData)
                        {
                            trackingDb.InsertTripData(TripData);
                        }

                        // Distance goes in kilometres, taken from the metre odometer.
                        trackingDb.CompleteTrip(this.CurrentTrip, DateTime.UtcNow, this.TripOdo / 1000.0, StopReason);

                        Serilog.Log.Debug("Reset ourselves");
                        StopReason = AutoStopReason.None;
                        autostartReason = AutoStartReason.None;
                        startedAt = System.DateTime.MinValue;
                        TripData.Clear();
                        TripSensorData.Clear();
                        TripHandsetSensorData.Clear();
                        autostarting = false;
                        RailCheckComplete = false;


                        Serilog.Log.Debug("Send UDP StopTrip START");
                        // Sent before CurrentTrip is cleared, since it needs the trip id.
                        LorroLio.DataAccess.TripManagement.RealtimeClientPing(new Dictionary<string, string>()
                        {
                            {"Action", "StopTrip" },
                            {"TripId", CurrentTrip.TripId.ToString() }
                        });
                        Serilog.Log.Debug("Send UDP StopTrip END");

                        CurrentTrip = null;

                        Serilog.Log.Debug("Update Geofences ");
                        var geofence = DependencyService.Get<IGeofenceService>();
                        // Replaces the old geofence with one at the last known position.
                        if (CurrentPosition != null)
                        {
                            geofence.RemoveGeofence();
                            geofence.AddGeofence(CurrentPosition);
                        }
                        Serilog.Log.Debug("Raise notifications");
                        DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.StartStop, "Norderio Tracker", "Ending Trip");
                    }


                    Serilog.Log.Debug("Stop Location Updates");
                    _locMgr.StopLocationUpdate();
                    SignificantLocationChangeTimer.StopTimer();
                    Serilog.Log.Debug("StopTrip Finished");

                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "");
            }
            Serilog.Log.Debug("StopTrip Outside Lock");

            LorroLio.Helpers.Settings.LastServerComms = DateTime.MinValue;
            try
            {
                MessagingCenter.Send<object>(new object(), "SERVER_UPDATE");
            }
            catch (Exception ex)
            {
                _logger.ReportException(ex);
            }
        }

        /// <summary>
        /// Adds without removing any existing geofence; does nothing without a position.
        /// </summary>
        public void SetGeofenceAtCurrentLocation()
        {
            if (CurrentPosition != null)
            {
                var geofence = DependencyService.Get<IGeofenceService>();
                geofence.AddGeofence(CurrentPosition);
            }
        }

        /// <summary>
        /// Great-circle distance by the spherical law of cosines. The central angle in degrees is
        /// multiplied by 60 nautical miles, then 1.1515 statute miles each, then 1609.344 metres
        /// per mile. Example: one degree of latitude along a meridian gives 60 * 1.1515 = 69.09
        /// miles, about 111,189 m.
        /// </summary>
        public double DistanceInMetres(double lat1, double lon1, double lat2, double lon2)
        {
            // Equal points return 0 directly; rounding could otherwise push the cosine slightly
            // above 1.
            if (lat1 == lat2 && lon1 == lon2)
            {
                return 0;
            }

            var lonDiff = lon1 - lon2;

            double dist = (Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2))) + (Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * Math.Cos(deg2rad(lonDiff)));
            dist = Math.Acos(dist);

            // Acos of a value rounded past ±1 is NaN, and that case counts as no distance.
            if (double.IsNaN(dist))
            {
                return 0;
            }

            dist = rad2deg(dist);
            dist = dist * 60 * 1.1515;
            dist = dist * 1609.344;

            return (dist);
        }

        private static double deg2rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        private static double rad2deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }



        /// <summary>
        /// Latest dongle sample; the timer and stop logic check its age and ignition flag.
        /// </summary>
        public SensorData lastAccel = new SensorData();

        List<GpsPosition> sixtySecondAverageData = new List<GpsPosition>();


        /// <summary>
        /// Static crash window state, shared by all instances; MinValue and null mean no window is
        /// open.
        /// </summary>
        static DateTime FirstCrashSampleTime = DateTime.MinValue;
        static DateTime LastCrashSampleTime = DateTime.MinValue;
        static Guid? CurrentCrashId = null;


        public TripOverview CurrentTrip;
        /// <summary>
        /// Set by the one-second timer once the trip is past 120 s, so the rail check runs once per
        /// trip.
        /// </summary>
        public bool RailCheckComplete;
        /// <summary>
        /// Ensures the realtime StartTrip ping goes out once per trip.
        /// </summary>
        private bool RealtimeStartSent;

        /// <summary>
        /// A trip is in progress exactly when CurrentTrip is set; StartTrip sets it and StopTrip
        /// clears it.
        /// </summary>
        public bool InTrip
        {
            get
            {
                if (this.CurrentTrip != null)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Creates the singleton under the shared lock on first use. A lock timeout is logged, and
        /// the current field, possibly null, is returned.
        /// </summary>
        public static NorderioCoreLocationPrivate Instance
        {
            get
            {
                try
                {
                    using (Lock())
                    {
                        if (instance == null)
                        {
                            instance = new NorderioCoreLocationPrivate();
                        }
                    }
                }
                catch(Exception ex)
                {
                    Serilog.Log.Error(ex, "");
                }
                return instance;
            }
        }

        /// <summary>
        /// Waits up to 20 s for syncObject; a timeout throws instead of returning. Every caller
        /// here disposes the returned Key in a using block.
        /// </summary>
        protected static Key Lock()
        {
            if (Monitor.TryEnter(syncObject, LockTime))
            {
                Serilog.Log.Debug("NorderioCoreLocation LOCK Obtained");
                return new Key(syncObject);
            }

            Serilog.Log.Debug("NorderioCoreLocation LOCK Failed");
            throw new TimeoutException("(NorderioCoreLocation) failed to acquire the lock.");
        }

        /// <summary>
        /// A paired name of "Norderio_" with no further underscore is kept as is. Otherwise the
        /// name becomes Norderio_major_minor (12 and 34 give Norderio_12_34), and the device id is
        /// cleared when the name changes.
        /// </summary>
        internal void ConfigureDynamicBeaconName(int beaconMajor, int beaconMinor, string obdName)
        {
            if (Settings.PairedExternalDeviceName.StartsWith("Norderio_"))
            {
                var underscoreCount = Settings.PairedExternalDeviceName.ToCharArray().Count(f => f == '_');
                if (underscoreCount == 1)
                {
                    // dont update
                    return;
                }
            }

            var norderioDynamicBeaconName = "Norderio_" + beaconMajor + "_" + beaconMinor;
            if (Settings.PairedExternalDeviceName != norderioDynamicBeaconName)
            {
                Settings.PairedExternalDeviceName = norderioDynamicBeaconName;
                Settings.PairedExternalDeviceId = "";
            }


            // The OBD device id is always cleared; the OBD name is replaced only when one is
            // given.
            Settings.PairedExternalObdDeviceId = "";
            if (!string.IsNullOrEmpty(obdName))
            {
                Settings.PairedExternalObdDeviceName = obdName;
            }           
        }

        internal void CheckPermissions()
        {
            _locMgr.CheckPermissions();
        }
    }
}
