/*
 * Event data carrying one GpsPosition, raised through INorderioLocationManager.locationObtained.
 */
using LorroLio.DataAccess;

namespace LorroLio.Services
{
    public interface ILocationEventArgs
    {
        GpsPosition position { get; set; }
    }
}
