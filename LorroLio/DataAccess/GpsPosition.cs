/*
 * Holds one stored location sample as a SQLite row, keyed in time by a tick-valued Timestamp, with
 * speed, heading, altitude, odometer, accuracy, battery and motion flags. TrackingDatabase selects
 * and deletes these rows by Timestamp range, works out trip distance from TripOdo, and writes
 * crash tags into Key and Value. Clone copies part of a sample, and ToString formats the main
 * fields for log lines.
 */
using LorroLio.Services;
using SQLite;
using Xamarin.Forms;

namespace LorroLio.DataAccess
{
    public class GpsPosition
    {

        public GpsPosition()
        {

        }

        /// <summary>
        /// Holds ticks of the sample time. It is indexed because TrackingDatabase sorts on it and
        /// reads and deletes points by half-open Timestamp ranges.
        /// </summary>
        [SQLite.Indexed]
        public long Timestamp { get; set; }
        public double ObdEngineRpm { get; set; }
        public double Altitude { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double Heading { get; set; }
        public double SpeedKph { get; set; }
        /// <summary>
        /// TrackingDatabase divides this by 1000 to get kilometres and uses a trip's last value
        /// minus its first value as the trip distance.
        /// </summary>
        public double TripOdo { get; set; }
        public double AccuracyMeters { get; set; }
        public bool IsOnPhone { get; set; }
        public double KalmanSpeedKph { get; set; }
        public double KalmanHeading { get; set; }

        /// <summary>
        /// SetCrashIdForTime sets Key to 'CrashId' and Value to the crash id on the points inside a
        /// crash's time range.
        /// </summary>
        public string Key { get; set; }

        public string Value { get; set; }
       
        //If multiple states are possible, it is represented a s an | of the DeviceActivity states
        public DeviceMotionFlags DeviceActivityFlags { get; set; }

        public int BatteryPercent { get; set; }

        /// <summary>
        /// Copies time, position, heading, speed, odometer, accuracy and activity flags. The OBD,
        /// phone, Kalman, Key, Value and battery properties keep their defaults in the copy.
        /// </summary>
        public GpsPosition Clone()
        {
            return new GpsPosition
            {
                Timestamp = this.Timestamp,
                Altitude = this.Altitude,
                Longitude = this.Longitude,
                Latitude = this.Latitude,
                Heading = this.Heading,
                SpeedKph = this.SpeedKph,
                TripOdo = this.TripOdo,
                AccuracyMeters = this.AccuracyMeters,
                DeviceActivityFlags = this.DeviceActivityFlags
            };
        }

        

        public override string ToString()
        {
            return "" +
               "SpeedKph = " + SpeedKph + 
               " Timestamp = " + Timestamp +
               " Altitude = " + Altitude +
               " Longitude = " + Longitude +
               " Latitude = " + Latitude +
               " Heading = " + Heading +
               " TripOdo = " + TripOdo +
               " AccuracyMeters = " + AccuracyMeters +
               " DeviceActivityFlags = " + DeviceActivityFlags;
        }
    }
}
