/*
 * Failure codes for a DFU run, covering connection, service discovery, characteristic reads,
 * writes and notifications, and response, state, size and CRC checks; None means no failure.
 */
using System;

namespace NordicDFU
{
    public enum DfuFailure
    {
        None,
        UnableToConnect,
        UnableToDisconnect,
        ServiceDiscoveryFailed,
        NoCompatibleServiceFound,
        CharacteristicNotFound,
        CharacteristicNotificationFailure,
        ReadFailed,
        WriteFailed,
        Exception,
        MissingAcknowledged,
        InvalidResponse,
        InvalidParameter,
        InvalidState,
        NotSupported,
        DataSizeExceedsLimit,
        CrcError,
        OperationFailed,
        UnknownError
    }
}
