/*
 * Feeds the phone's accelerometer to the shared motion code. StartDeviceMotionUpdates registers
 * this object with the sensor manager. Each OnSensorChanged call converts the three readings from
 * m/s² to g, keeps that sample as latest and raises dataObtained with it. StopDeviceMotionUpdates
 * unregisters the object. GetCurrentDeviceMotion judges only the kept sample, so it answers None
 * until the first sample arrives.
 */
using System;
using Android.Content;
using Android.Hardware;
using LorroLio.DataAccess;
using LorroLio.Services;
using Xamarin.Forms;
using ZensaRen.Droid.Services;

[assembly: Dependency(typeof(DeviceMotionService))]
namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// The phone's accelerometer: each sample goes to dataObtained in g (gravity included), stamped with UTC ticks.
    /// </summary>
    public class DeviceMotionService : Java.Lang.Object, IDeviceMotionService, ISensorEventListener
    {
        private const double StandardGravity = 9.80665;
        private HandsetSensorData latest;

        public event EventHandler<IHandsetMotionEventArgs> dataObtained;

        private SensorManager SensorManager => (SensorManager)Android.App.Application.Context.GetSystemService(Context.SensorService);

        public void StartDeviceMotionUpdates()
        {
            // Normal is about 5 samples a second.
            SensorManager.RegisterListener(this, SensorManager.GetDefaultSensor(SensorType.Accelerometer), SensorDelay.Normal);
        }

        public void StopDeviceMotionUpdates()
        {
            SensorManager.UnregisterListener(this);
        }

        /// <summary>
        /// PhoneVertical when the latest sample has gravity mostly along the phone's long axis.
        /// </summary>
        public DeviceMotionFlags GetCurrentDeviceMotion()
        {
            var sample = latest;
            // Reading latest once into a local means all three comparisons use one sample even if
            // a callback replaces it meanwhile. Signs are dropped: X 0.1, Y -0.98, Z 0.2 gives
            // PhoneVertical, and a tie between Y and another axis gives None.
            if (sample != null && Math.Abs(sample.RawAccelY) > Math.Abs(sample.RawAccelX) && Math.Abs(sample.RawAccelY) > Math.Abs(sample.RawAccelZ))
                return DeviceMotionFlags.PhoneVertical;
            return DeviceMotionFlags.None;
        }

        public void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy)
        {
        }

        public void OnSensorChanged(SensorEvent e)
        {
            // Dividing by 9.80665 turns a resting reading of about 9.81 m/s² into about 1.0 g.
            latest = new HandsetSensorData
            {
                Timestamp = DateTime.UtcNow.Ticks,
                RawAccelX = e.Values[0] / StandardGravity,
                RawAccelY = e.Values[1] / StandardGravity,
                RawAccelZ = e.Values[2] / StandardGravity,
            };
            dataObtained?.Invoke(this, new HandsetMotionEventArgs { sensorData = latest });
        }
    }
}
