/*
 * A compact trip-type tile built on ContentButton: a vertical stack with an 18-point FontAwesome
 * glyph over a 10-point caption. Its white text can switch between full and reduced opacity to
 * mark the active choice.
 */
using System;
using Xamarin.Forms;
using LorroLio.UI;

namespace LorroLio.UI.Components
{
    public class TripTypeButton : ContentButton
    {
        /// <summary>
        /// Kept as fields so MakeActive and MakeInactive can recolor both parts after construction.
        /// </summary>
        private FontAwesomeIcon faIcon;
        private Label label;

        public TripTypeButton(String Label, String Icon)
        {
            faIcon = new FontAwesomeIcon
            {
                YAlign = TextAlignment.Center,
                TextColor = Color.White,
                Text = Icon,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 18
            };
            label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                YAlign = TextAlignment.Center,
                TextColor = Color.White,
                Text = Label,
                FontSize = 10
            };

            Content = new StackLayout
            {
                Padding = new Thickness(5, 10),
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    faIcon,
                    label
                }
            };
        }

        /// <summary>
        /// Full-opacity white is the same as the constructor's Color.White, so a new button looks
        /// active until MakeInactive is called.
        /// </summary>
        public void MakeActive()
        {
            faIcon.TextColor = Color.FromRgba(1.0, 1.0, 1.0, 1.0);
            label.TextColor = Color.FromRgba(1.0, 1.0, 1.0, 1.0);
        }
        public void MakeInactive()
        {
            // An alpha of 0.35 dims the white text; only the two text colors change.
            faIcon.TextColor = Color.FromRgba(1, 1, 1, 0.35);
            label.TextColor = Color.FromRgba(1, 1, 1, 0.35);
        }
    }
}
