/*
 * Holds shared explicit styles and values for the pages; a style takes effect only where an
 * element's Style is set to it, as the pages do. Static fields start up in the order written, so
 * the colour and font size stay above the styles that read them: moved below, those setters would
 * get a default Color and 0.
 */
using Xamarin.Forms;

namespace LorroLio.UI
{
    /// <summary>
    /// The styles, colour and font size the pages share. Values set locally on an element win over
    /// these setters.
    /// </summary>
    public static class AppStyle
    {
        /// <summary>
        /// Used as the primary button background and as the title text colour, so one change
        /// recolours both.
        /// </summary>
        public static readonly Color HeaderBackgroundColor = Color.FromHex("#3a5266");

        /// <summary>
        /// A double, the type of Label.FontSize, since the title style's setter passes it on
        /// unchanged.
        /// </summary>
        public static readonly double PageTitleFontSize = 20;

        /// <summary>
        /// Set on pages and also on a Label, so it targets VisualElement.
        /// </summary>
        public static readonly Style NavigationPageStyle = new Style(typeof(VisualElement))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White }
            }
        };

        /// <summary>
        /// Thickness order is left, top, right, bottom: 10 above the title, 5 on the other sides.
        /// </summary>
        public static readonly Style PageTitleLabelFrameStyle = new Style(typeof(Frame))
        {
            Setters =
            {
                new Setter { Property = Frame.HasShadowProperty, Value = false },
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                new Setter { Property = Layout.PaddingProperty, Value = new Thickness(5, 10, 5, 5) }
            }
        };

        /// <summary>
        /// Thickness(5) pads all four sides by 5.
        /// </summary>
        public static readonly Style PageBodyLabelFrameStyle = new Style(typeof(Frame))
        {
            Setters =
            {
                new Setter { Property = Frame.HasShadowProperty, Value = false },
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                new Setter { Property = Layout.PaddingProperty, Value = new Thickness(5) }
            }
        };

        public static readonly Style PageTitleLabelStyle = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontSizeProperty, Value = PageTitleFontSize },
                new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                new Setter { Property = Label.TextColorProperty, Value = HeaderBackgroundColor }
            }
        };

        /// <summary>
        /// Written as 16.0 so each setter holds a double, the type FontSize takes.
        /// </summary>
        public static readonly Style PageBodyTextLabelStyle = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontSizeProperty, Value = 16.0 },
                new Setter { Property = Label.TextColorProperty, Value = Color.Black }
            }
        };

        /// <summary>
        /// Same setters as the body text style but a separate Style, so one can change without the
        /// other.
        /// </summary>
        public static readonly Style SettingSwitchLabelStyle = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontSizeProperty, Value = 16.0 },
                new Setter { Property = Label.TextColorProperty, Value = Color.Black }
            }
        };

        /// <summary>
        /// Smaller and gray: 13 against the 16 of the setting's own label.
        /// </summary>
        public static readonly Style SettingSwitchInstructionStyle = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontSizeProperty, Value = 13.0 },
                new Setter { Property = Label.TextColorProperty, Value = Color.Gray }
            }
        };

        /// <summary>
        /// Both button styles set BackgroundColor through VisualElement, the type Button inherits
        /// that property from.
        /// </summary>
        public static readonly Style PrimaryButton = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = HeaderBackgroundColor },
                new Setter { Property = Button.TextColorProperty, Value = Color.White },
                new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold }
            }
        };

        /// <summary>
        /// Transparent, so only the coloured text sets it apart from the page.
        /// </summary>
        public static readonly Style SecondaryButton = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                new Setter { Property = Button.TextColorProperty, Value = HeaderBackgroundColor }
            }
        };
    }
}
