using System.Globalization;

namespace LorroLio.Resources
{
    /// <summary>
    /// The core's resources; Culture is the culture they are looked up for (set from the phone's locale at start).
    /// </summary>
    public static class NorderioCoreResources
    {
        public static CultureInfo Culture { get; set; }
    }
}
