/*
 * Holds one handset motion sample with processed, raw and magnetometer axes, stamped in ticks.
 * TrackingDatabase writes lists of these as JSON files in each trip's folder and reads them back
 * to match trips by time. ToSensorData and Reverse both work only from the raw axes.
 */
using SQLite;

namespace LorroLio.DataAccess
{
    public class HandsetSensorData
    {

        public HandsetSensorData()
        {

        }

        /// <summary>
        /// Holds ticks. FindTripIdFromHandsetData turns the first sample's value into a DateTime to
        /// compare it with a trip's start time.
        /// </summary>
        [SQLite.Indexed]
        public long Timestamp { get; set; }
        public double AccelX { get; set; }
        public double AccelY { get; set; }
        public double AccelZ { get; set; }
        public double GyroX { get; set; }
        public double GyroY { get; set; }
        public double GyroZ { get; set; }

        public double RawAccelX { get; set; }
        public double RawAccelY { get; set; }
        public double RawAccelZ { get; set; }
        public double RawGyroX { get; set; }
        public double RawGyroY { get; set; }
        public double RawGyroZ { get; set; }

        public double MagneticFieldX { get; set; }
        public double MagneticFieldY { get; set; }
        public double MagneticFieldZ { get; set; }

        public bool IsOrientated { get; set; }

        /// <summary>
        /// Builds a SensorData from the raw axes only. Processed, magnetic and orientation values
        /// are not carried over.
        /// </summary>
        internal SensorData ToSensorData()
        {
            return new SensorData
            {
                Timestamp = Timestamp,
                AccelX = RawAccelX,
                AccelY = RawAccelY,
                AccelZ = RawAccelZ,
                GyroX = RawGyroX,
                GyroY = RawGyroY,
                GyroZ = RawGyroZ,

            };
        }

        /// <summary>
        /// Returns a copy that keeps the timestamp and negates every raw accelerometer and
        /// gyroscope axis, so RawAccelX 0.3 becomes -0.3. Processed, magnetic and orientation
        /// values stay at their defaults.
        /// </summary>
        internal HandsetSensorData Reverse()
        {
            return new HandsetSensorData
            {
                Timestamp = Timestamp,
                RawAccelX = -RawAccelX,
                RawAccelY = -RawAccelY,
                RawAccelZ = -RawAccelZ,
                RawGyroX = -RawGyroX,
                RawGyroY = -RawGyroY,
                RawGyroZ = -RawGyroZ,

            };
        }
    }
}
