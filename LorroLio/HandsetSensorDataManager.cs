/*
 * Keeps one shared manager that learns how the handset sits in the vehicle from accelerometer
 * samples, then rotates raw sensor readings into vehicle axes. Callers feed samples through
 * AddAccelerometerSample into two rolling windows, one for straight-line samples and one for all
 * samples. Once both windows are full enough, attemptOrientation hands them to
 * DirectionFromAcceleration and stores the result in currentOrientation when its quality beats
 * TARGET_QUALITY. OrientateHandsetSensorData reads that stored orientation for each later sample,
 * and IsCurrentlyOrientated reports whether it is usable. ResetOrientation empties the windows and
 * drops the orientation, so samples pass through unrotated until the next success.
 */
using System;
using System.Collections.Generic;
using LorroLio.DataAccess;
using LorroLio.Services;
using PCLCrypto;
using Plugin.DeviceInfo;
using Plugin.Settings;
using PCLStorage;
using Serilog;

using Plugin.Connectivity;

using Xamarin.Forms;
using Newtonsoft.Json;

namespace LorroLio
{
    public class HandsetSensorDataManager
    {
        private const int SAMPLES_PER_SECOND = 5;
        /// <summary>
        /// Window sizes: straightLineAccel is trimmed to 75 samples and allAccel to 350, and an
        /// attempt needs at least 75 straight-line samples and more than 350 overall.
        /// </summary>
        private const int ORIENTATION_SAMPLE_COUNT_STRAIGHTLINE = 75;
        private const int ORIENTATION_SAMPLE_COUNT_ALL = 350;
        /// <summary>
        /// Minimum orientation quality. OrientateHandsetSensorData rotates when quality is 0.25 or
        /// more, while attemptOrientation and IsCurrentlyOrientated need strictly more.
        /// </summary>
        private const double TARGET_QUALITY = 0.25;

        /// <summary>
        /// Singleton accessor
        /// </summary>        
        private static HandsetSensorDataManager instance;
        /// <summary>
        /// Created lazily on first read; the constructor also assigns instance, so any later
        /// construction replaces the shared object.
        /// </summary>
        public static HandsetSensorDataManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new HandsetSensorDataManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Stays DateTime.MinValue until an orientation succeeds, then holds the UTC time of the
        /// latest success; ResetOrientation puts it back.
        /// </summary>
        public DateTime LastOrientationDate = DateTime.MinValue;
        public DeviceState CurrentDeviceState = new DeviceState();
       
        private ILoggingService _logger;

        List<HandsetSensorData> straightLineAccel = new List<HandsetSensorData>();
        List<HandsetSensorData> allAccel = new List<HandsetSensorData>();
        DirectionFromAcceleration orientationManager = new DirectionFromAcceleration();
        /// <summary>
        /// Starts as a new DeviceOrientation, becomes the latest accepted result, and is null after
        /// ResetOrientation; the failure path and both query methods check for null before reading
        /// it.
        /// </summary>
        DeviceOrientation currentOrientation = new DeviceOrientation();

        public HandsetSensorDataManager()
        {
            instance = this;
            _logger = DependencyService.Get<ILoggingService>();
            Serilog.Log.Verbose("NorderioExternalDeviceManager");
        }

        /// <summary>
        /// Returns the same object untouched when there is no usable orientation. Otherwise it
        /// builds a new sample whose X, Y and Z are the raw accelerometer and gyro vectors
        /// projected onto the forwards, sideways and earth vectors. Only the timestamp and these
        /// six values are set, so no other field of inSample is carried into the result.
        /// </summary>
        public HandsetSensorData OrientateHandsetSensorData(HandsetSensorData inSample)
        {
            if (currentOrientation == null || currentOrientation.m_quality < TARGET_QUALITY)
            {
                return inSample;
            }

            return new HandsetSensorData()
            {
                IsOrientated = true,
                Timestamp = inSample.Timestamp,
                AccelX = DeviceOrientation.projectVectorOntoVector(inSample.RawAccelX, inSample.RawAccelY, inSample.RawAccelZ, currentOrientation.m_forwardsVector.m_x, currentOrientation.m_forwardsVector.m_y, currentOrientation.m_forwardsVector.m_z),
                AccelY = DeviceOrientation.projectVectorOntoVector(inSample.RawAccelX, inSample.RawAccelY, inSample.RawAccelZ, currentOrientation.m_sidewaysVector.m_x, currentOrientation.m_sidewaysVector.m_y, currentOrientation.m_sidewaysVector.m_z),
                AccelZ = DeviceOrientation.projectVectorOntoVector(inSample.RawAccelX, inSample.RawAccelY, inSample.RawAccelZ, currentOrientation.m_earthVector.m_x, currentOrientation.m_earthVector.m_y, currentOrientation.m_earthVector.m_z),

                GyroX = DeviceOrientation.projectVectorOntoVector(inSample.RawGyroX, inSample.RawGyroY, inSample.RawGyroZ, currentOrientation.m_forwardsVector.m_x, currentOrientation.m_forwardsVector.m_y, currentOrientation.m_forwardsVector.m_z),
                GyroY = DeviceOrientation.projectVectorOntoVector(inSample.RawGyroX, inSample.RawGyroY, inSample.RawGyroZ, currentOrientation.m_sidewaysVector.m_x, currentOrientation.m_sidewaysVector.m_y, currentOrientation.m_sidewaysVector.m_z),
                GyroZ = DeviceOrientation.projectVectorOntoVector(inSample.RawGyroX, inSample.RawGyroY, inSample.RawGyroZ, currentOrientation.m_earthVector.m_x, currentOrientation.m_earthVector.m_y, currentOrientation.m_earthVector.m_z)
            };
        }

        /// <summary>
        /// Straight-line samples only go into straightLineAccel and return at once, so that window
        /// is trimmed only when a non-straight sample arrives and can briefly hold more than 75.
        /// Every other sample goes into allAccel. When allAccel then holds 351 and
        /// straightLineAccel holds at least 75, an attempt runs and both windows are cleared
        /// whatever the result.
        /// </summary>
        public void AddAccelerometerSample(HandsetSensorData sample, bool isStraightLine)
        {
            if (isStraightLine)
            {
                straightLineAccel.Add(sample);
                return;
            }

            allAccel.Add(sample);

            if (allAccel.Count > ORIENTATION_SAMPLE_COUNT_ALL && straightLineAccel.Count >= ORIENTATION_SAMPLE_COUNT_STRAIGHTLINE)
            {           
                lock (straightLineAccel)
                {                    
                    attemptOrientation();
                    straightLineAccel.Clear();
                    allAccel.Clear();
                }
            }

            // Otherwise each window drops its oldest sample once it is over its limit. For
            // example, allAccel at 351 with only 40 straight-line samples falls back to 350 and
            // keeps sliding.
            if (allAccel.Count > ORIENTATION_SAMPLE_COUNT_ALL)
            {
                allAccel.RemoveAt(0);
            }

            if (straightLineAccel.Count > ORIENTATION_SAMPLE_COUNT_STRAIGHTLINE)
            {
                straightLineAccel.RemoveAt(0);
            }
        }

        
        /// <summary>
        /// Success needs FindDirection to return success and a calculated quality above 0.25; any
        /// exception from FindDirection is logged and counts as failure. Each notification and
        /// trip-data write sits in its own try, so one failing step neither stops the rest nor
        /// changes the returned value.
        /// </summary>
        public bool attemptOrientation()                
        {
            try
            {

                DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Handset Orientation ATTEMPT");
            }
            catch (Exception ex) { _logger.ReportException(ex, "HandsetAttemptOrientation-Notification"); }

            DirectionFromAcceleration.Result result = DirectionFromAcceleration.Result.DIRECTION_FROM_ACCEL_FAILURE;
            try
            {
                result = orientationManager.FindDirection(allAccel, straightLineAccel);
            }
            catch (Exception ex) 
            { _logger.ReportException(ex, "HandsetAttemptOrientation-FindDirection"); }

            if (result == DirectionFromAcceleration.Result.DIRECTION_FROM_ACCEL_SUCCESS
                                && orientationManager.GetCalculatedOrientation().m_quality > TARGET_QUALITY)
            {
                LastOrientationDate = DateTime.UtcNow;
                try { currentOrientation = orientationManager.GetCalculatedOrientation(); } catch (Exception ex) { _logger.ReportException(ex, "HandsetAttemptOrientation-GetCalculatedOrientation"); }
                try
                {
                    // The position is tagged with Key and Value and written as a one-item trip
                    // record holding the orientation text.
                    GpsPosition position = NorderioCoreLocation.Instance.CurrentPosition;
                    if (position != null)
                    {
                        position.Key = "HandsetOrientationFound";
                        position.Value = currentOrientation.ToString();
                        TrackingDatabase.Instance.InsertTripData(new List<GpsPosition>() { position });
                    }
                }
                catch (Exception ex) { _logger.ReportException(ex, "HandsetAttemptOrientation-WritePositionData"); }
                try
                {
                    var localNotification = DependencyService.Get<ILocalNotification>();
                    localNotification.RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Handset Orientation Sucess - Quality " + currentOrientation.m_quality.ToString());
                    localNotification.RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", currentOrientation.ToString());
                }
                catch (Exception ex) { _logger.ReportException(ex, "HandsetAttemptOrientation-SendCompleteNotification"); }
                return true;
            }
            else
            {
                // The failure record and notification carry the previously stored orientation, not
                // the rejected calculation, and nothing is written when none is stored.
                try
                {
                    var localNotification = DependencyService.Get<ILocalNotification>();
                    GpsPosition position = NorderioCoreLocation.Instance.CurrentPosition;
                    if (currentOrientation != null)
                    {
                        if (position != null)
                        {
                            position.Key = "HandsetOrientationFailure";
                            position.Value = currentOrientation.ToString();
                            TrackingDatabase.Instance.InsertTripData(new List<GpsPosition>() { position });
                        }
                        localNotification.RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Handset Orientation FAIL" + currentOrientation.ToString());
                    }
                }
                catch (Exception ex) { _logger.ReportException(ex, "HandsetAttemptOrientation-OrientationFailed"); }
            }

            return false;
        }

        /// <summary>
        /// True only for a stored orientation with quality strictly above 0.25.
        /// </summary>
        internal bool IsCurrentlyOrientated()
        {
            if (currentOrientation == null)
            {
                return false;
            }

            if (currentOrientation.m_quality > TARGET_QUALITY)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// After this, OrientateHandsetSensorData returns samples unchanged and the windows fill
        /// again from empty.
        /// </summary>
        internal void ResetOrientation()
        {
            DependencyService.Get<ILocalNotification>().RaiseLocalNotification(NotificationClass.Debug, "Norderio Tracker", "Handset Orientation RESET");
            straightLineAccel.Clear();
            allAccel.Clear();
            currentOrientation = null;
            LastOrientationDate = DateTime.MinValue;
        }              
    }
}
