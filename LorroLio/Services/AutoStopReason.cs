/*
 * Reasons a trip stops; TripOverview stores one as StopReason, and new trips default to None.
 */
namespace LorroLio.Services
{
    public enum AutoStopReason
    {
        None = 0,
        StepCounterTrigger = 1,
        BeaconDisconnect = 2,
        Manual = 3,
        StartTrip = 4,
        NorderioBeaconDetected = 5,
        GenericBeaconDetected = 6,
        NorderioBeaconIgnOff = 7,
        RailTripDetected = 8,
        Logout = 9
    }
}
