namespace NordicDFU
{
    /// <summary>
    /// The legacy DFU service of the bootloader and its control point, packet and revision characteristics.
    /// </summary>
    public class DfuServiceDefinition
    {
        public string ServiceUuid { get; } = "00001530-1212-EFDE-1523-785FEABCD123";
        public string ControlPointUuid { get; } = "00001531-1212-EFDE-1523-785FEABCD123";
        public string PacketUuid { get; } = "00001532-1212-EFDE-1523-785FEABCD123";
        public string RevisionUuid { get; } = "00001534-1212-EFDE-1523-785FEABCD123";
    }
}
