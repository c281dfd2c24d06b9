/*
 * Snapshot of a device's identity, battery level and latest raw and averaged sensor readings.
 */
namespace LorroLio
{
    public class DeviceState
    {
        public string Name;
        public string ManufacturerName;
        public string FirmwareRevision;
        public int BatteryPercent;
        public SensorDataAvailableEventArgs LatestSensorData;
        public SensorDataAvailableEventArgs LatestAverageData;
        /// <summary>
        /// Computed on every read from the manager singleton rather than stored, so it reflects the
        /// current dongle.
        /// </summary>
        public bool IsConnected { get => NorderioExternalDeviceManager.Instance.CurrDongle != null; }
    }
}
