/*
 * Holds the server's policy record: ids, identifier, start and end dates, the last time the device
 * was seen, and an optional vehicle change date.
 */
namespace LorroLio.DataAccess
{
    using System;

    public class ServerPolicy
    {
        public Guid PolicyId { get; set; }
        public Guid OrganizationId { get; set; }
        public string PolicyIdentifier { get; set; }
        public DateTime LastSeenDeviceTime { get; set; }
        public DateTime PolicyStartDate { get; set; }
        public DateTime PolicyEndDate { get; set; }
        public DateTime? VehicleChangeDate { get; set; }
    }
}
