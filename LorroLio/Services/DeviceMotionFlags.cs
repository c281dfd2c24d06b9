/*
 * Handset state bit flags; being powers of two, they combine, e.g. CallActive|IsUnlocked = 17.
 */
using System;

namespace LorroLio.Services
{
    [Flags]
    public enum DeviceMotionFlags
    {
        None = 0,
        CallActive = 1,
        PhoneVertical = 2,
        ProximityOn = 4,
        IsHandled = 8,
        IsUnlocked = 16,
        BatteryCharging = 32
    }
}
