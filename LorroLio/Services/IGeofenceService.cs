/*
 * Geofence contract: add one at a GpsPosition, remove it, and reconfigure beacons.
 */
using LorroLio.DataAccess;

namespace LorroLio.Services
{
    public interface IGeofenceService
    {
        bool AddGeofence (GpsPosition pos);
        bool RemoveGeofence ();
        void ReConfigureBeacons();
    }
}
