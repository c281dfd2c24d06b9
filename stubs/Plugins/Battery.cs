// Stands in for Plugin.Battery: the machine counts as a full battery.
namespace Plugin.Battery
{
    public static class CrossBattery
    {
        public static BatteryImplementation Current { get; } = new BatteryImplementation();
    }

    public class BatteryImplementation
    {
        public int RemainingChargePercent => 100;
    }
}
