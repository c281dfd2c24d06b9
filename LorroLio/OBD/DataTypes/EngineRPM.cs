/*
 * Computes engine speed as (256 * A + B) / 4, so A = 26 and B = 248 give 1726 RPM.
 */
namespace LorroLio.OBD.DataTypes
{
    // https://en.wikipedia.org/wiki/OBD-II_PIDs#Mode_01

    public class EngineRPM : AbstractOBDData
    {
        public RevolutionsPerMinute Rpm
        {
            get { return new RevolutionsPerMinute((256 * A + B) / 4.0, 0, 16383.75); }
        }

        public EngineRPM()
            : base(12, 2) { }
    }
}
