/*
 * Handset motion source: start or stop updates delivered through dataObtained, or read the current
 * DeviceMotionFlags directly.
 */
using System;

namespace LorroLio.Services
{
    public interface IDeviceMotionService
    {
        event EventHandler<IHandsetMotionEventArgs> dataObtained;
        DeviceMotionFlags GetCurrentDeviceMotion();
        void StartDeviceMotionUpdates();
        void StopDeviceMotionUpdates();
    }
}
