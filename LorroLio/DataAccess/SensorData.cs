/*
 * Holds one motion sample for SQLite storage: three accelerometer axes, three gyroscope axes,
 * three status flags, and a timestamp that is indexed for lookups by time.
 */
namespace LorroLio.DataAccess
{
    using SQLite;
    
    public class SensorData
    {

        public SensorData()
        {
       
        }
        [Indexed]
        public long Timestamp { get; set; }
        public double AccelX { get; set; }
        public double AccelY { get; set; }
        public double AccelZ { get; set; }
        public double GyroX { get; set; }
        public double GyroY { get; set; }
        public double GyroZ { get; set; }
        public bool IsOrientated { get; set; }
        public bool IsHighG { get; set; }
        public bool IgnOn { get; set; }
    }
}
