/*
 * A main-menu tile built on ContentButton: a vertical stack on a fixed background color, with a
 * 32-point FontAwesome glyph above a 14-point caption, both centered and white.
 */
using System;
using Xamarin.Forms;
using LorroLio.UI;

namespace LorroLio.UI.Components
{
    public class MainMenuButton : ContentButton
    {
        /// <summary>
        /// Icon becomes the FontAwesomeIcon's Text unchanged, and Label becomes the caption text;
        /// neither is checked.
        /// </summary>
        public MainMenuButton(String Label, String Icon)
        {
            var faIcon = new FontAwesomeIcon
            {
                YAlign = TextAlignment.Center,
                TextColor = Color.White,
                Text = Icon,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 32
            };
            var label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                YAlign = TextAlignment.Center,
                TextColor = Color.White,
                Text = Label,
                FontSize = 14
            };

            Content = new StackLayout
            {
                BackgroundColor = Color.FromHex("#3a5266"),
                Padding = new Thickness(15,25),
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    faIcon,
                    label
                }
            };
        }
    }
}
