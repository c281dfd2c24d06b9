/*
 * Carries one accelerometer and gyroscope sample with its timestamps and status flags; the same
 * type also holds averaged samples, marked by IsAverage, and may link to a crash through the
 * nullable CrashId.
 */
using System;

namespace LorroLio
{
    public class SensorDataAvailableEventArgs
    {
        public DateTime Timestamp;
        public Int64 RawTimestamp;
        public double AccelX;
        public double AccelY;
        public double AccelZ;
        public double GyroX;
        public double GyroY;
        public double GyroZ;
        public bool IsOrientated;
        public bool IsHighG;
        public bool IgnOn;
        public bool IsAverage;
        public Guid? CrashId { get; set; }

        /// <summary>
        /// Builds a one-line description of the sample; IsAverage and CrashId are left out of the
        /// output.
        /// </summary>
        public override string ToString()
        {
            return "" + "Timestamp: " + this.Timestamp
            + " RawTimestamp: " + this.RawTimestamp
            + " AccelX: " + this.AccelX
            + " AccelY: " + this.AccelY
            + " AccelZ: " + this.AccelZ
            + " GyroX: " + this.GyroX
            + " GyroY: " + this.GyroY
            + " GyroZ: " + this.GyroZ
            + " IsOrientated: " + this.IsOrientated.ToString()
            + " IsHighG: " + this.IsHighG.ToString()
            + " IgnOn: " + this.IgnOn.ToString();
        }
    }
}
