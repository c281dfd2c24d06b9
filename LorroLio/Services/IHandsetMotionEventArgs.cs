/*
 * Event data carrying HandsetSensorData, raised through IDeviceMotionService.dataObtained.
 */
using LorroLio.DataAccess;

namespace LorroLio.Services
{
    public interface IHandsetMotionEventArgs
    {
        HandsetSensorData sensorData { get; set; }
    }
}
