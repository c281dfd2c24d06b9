using System;

namespace NordicDFU
{
    /// <summary>
    /// The end of a firmware update; Failure is None when it succeeded.
    /// </summary>
    public class DfuCompletedEventArgs : EventArgs
    {
        public DfuFailure Failure { get; }
        public bool Success => Failure == DfuFailure.None;

        public DfuCompletedEventArgs(DfuFailure failure)
        {
            Failure = failure;
        }
    }
}
