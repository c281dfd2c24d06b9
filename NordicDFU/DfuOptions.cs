namespace NordicDFU
{
    /// <summary>
    /// PacketReceiveNotificationCount: packets sent between two receipt notifications (must be above 0).
    /// The delays are in milliseconds; 0 means none.
    /// </summary>
    public class DfuOptions
    {
        public int PacketReceiveNotificationCount { get; set; } = 10;
        public int DelayAfterInitialConnect { get; set; }
        public int DelayBeforeStartDfu { get; set; }
    }
}
