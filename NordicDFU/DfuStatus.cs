/*
 * Progress stages of a DFU run: connection and service setup, one Transmit stage per
 * DfuFirmwareImageType, validation and activation, plus stages for the Norderio device, target
 * scanning and firmware download.
 */
namespace NordicDFU
{
    public enum DfuStatus
    {
        Idle,
        ConnectingDevice,
        ConnectDelay,
        DiscoverServices,
        PrepareService,
        StartUpdate,
        ReadDfuRevision,
        InitializeUpdateParameters,
        TransmitSoftdevice,
        TransmitBootloader,
        TransmitApplication,
        ValidateFirmware,
        ActivateImageAndReset,
        StartingUpgrade,
        ConnectingToNorderioDevice,
        SetDeviceDfuMode,
        NorderioDeviceNotFound,
        ScanningForDfuTarget,
        DownloadingFirmware,
        DfuTargetFound
    }
}
