/*
 * Event data carrying one HandsetSensorData reading for handset motion events.
 */
using System;
using LorroLio.DataAccess;
using LorroLio.Services;

namespace ZensaRen.Droid.Services
{
    public class HandsetMotionEventArgs : EventArgs, IHandsetMotionEventArgs
    {
        public HandsetSensorData sensorData { get; set; }
    }
}
