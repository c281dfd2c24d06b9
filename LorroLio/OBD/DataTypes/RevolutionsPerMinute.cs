namespace LorroLio.OBD.DataTypes
{
    /// <summary>
    /// An engine speed; minValue and maxValue give the range the PID can report.
    /// </summary>
    public class RevolutionsPerMinute
    {
        public double Value { get; }

        public RevolutionsPerMinute(double value, double minValue, double maxValue)
        {
            Value = value;
        }

        public override string ToString() => Value + " rpm";
    }
}
