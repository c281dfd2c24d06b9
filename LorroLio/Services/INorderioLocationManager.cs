/*
 * Location and beacon source that raises locationObtained and beaconFound; StartLocationUpdate
 * takes the AutoStartReason behind a start.
 */
using System;
using LorroLio.DataAccess;
using System.Threading.Tasks;

namespace LorroLio.Services
{
    public interface INorderioLocationManager
    {
		event EventHandler<ILocationEventArgs> locationObtained;
		event EventHandler<IBeaconFoundEventArgs> beaconFound;
        bool IsInBeacon { get; }
        bool GpsIsOn { get; }
        void StopLocationUpdate();
        void StartSignificantLocationUpdates();
        void StartLocationUpdate(AutoStartReason startReason);
        /// <summary>
        /// Returns one GpsPosition asynchronously; the timeout is nullable, so callers may pass
        /// none.
        /// </summary>
        Task<GpsPosition> GetPositionAsync(TimeSpan? timeout);
        void CheckPermissions();

    }
}
