using Xamarin.Forms;

/// <summary>
/// A Label drawn in the FontAwesome 4 font; its text is one of the Icon code points. In the global
/// namespace so the UI and the Android renderer both see it.
/// </summary>
public class FontAwesomeIcon : Label
{
    /// <summary>
    /// The font family: the Android asset FontAwesome.ttf, whose family name is FontAwesome.
    /// </summary>
    public const string Typeface = "FontAwesome.ttf#FontAwesome";

    public FontAwesomeIcon(string icon = null)
    {
        // A local value, so a Style set on the icon does not replace the font.
        FontFamily = Typeface;
        Text = icon;
    }

    public static class Icon
    {
        public const string FAArrowsH = "\uf07e";
        public const string FABicycle = "\uf206";
        public const string FABolt = "\uf0e7";
        public const string FACar = "\uf1b9";
        public const string FACheckCircle = "\uf058";
        public const string FACircleO = "\uf10c";
        public const string FAClockO = "\uf017";
        public const string FACog = "\uf013";
        public const string FAHome = "\uf015";
        public const string FAList = "\uf03a";
        public const string FAMapMarker = "\uf041";
        public const string FAMicrophone = "\uf130";
        public const string FAMotorbike = "\uf21c";
        public const string FASignal = "\uf012";
        public const string FATrain = "\uf238";
        public const string FATrophy = "\uf091";
        public const string FAUpload = "\uf093";
        public const string FAUser = "\uf007";
        public const string FAUsers = "\uf0c0";
    }
}
