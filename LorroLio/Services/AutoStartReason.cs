/*
 * Reasons a trip starts; TripOverview stores one as StartReason, and it defaults to None.
 */
namespace LorroLio.Services
{
    public enum AutoStartReason
    {
        None = 0,
        VehicleActivityDetected = 1,
        GeoFenceExit = 2,
        NorderioBeaconDetected = 3,
        SignificantLocationChange = 4,
        Manual = 5,
        GenericBeaconDetected = 6,
        NorderioBeaconTap = 7
    }
}
