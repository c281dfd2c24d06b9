using System;

namespace NordicDFU
{
    /// <summary>
    /// A step of a firmware update; Index and Total give the bytes sent so far while an image is transmitted.
    /// </summary>
    public class DfuProgressEventArgs : EventArgs
    {
        public DfuStatus Status { get; }
        public int Index { get; }
        public int Total { get; }

        public DfuProgressEventArgs(DfuStatus status) : this(status, 0, 0) { }

        public DfuProgressEventArgs(DfuStatus status, int index, int total)
        {
            Status = status;
            Index = index;
            Total = total;
        }
    }
}
