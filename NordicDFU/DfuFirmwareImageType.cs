/*
 * Kind of firmware image; DfuStatus has a matching Transmit stage for each kind.
 */
namespace NordicDFU
{
    public enum DfuFirmwareImageType
    {
        Softdevice,
        Bootloader,
        Application
    }
}
