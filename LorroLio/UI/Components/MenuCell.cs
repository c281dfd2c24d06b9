/*
 * A side-menu row that pairs a FontAwesome glyph with a white label on a dark grey bar. Text and
 * Icon read and write those two views directly, and a tap reports the label text to the owning
 * MenuPage.
 */
using Xamarin.Forms;
using LorroLio.UI;

namespace LorroLio.UI.Components
{
    class MenuCell : ViewCell
    {
        Label label;
        FontAwesomeIcon faIcon;

        public string Text {
            get { return label.Text; }
            set { label.Text = value; }
        }

        public string Icon
        {
            get { return faIcon.Text; }
            set { faIcon.Text = value; }
        }

        /// <summary>
        /// Must be assigned before the cell is tapped, because OnTapped calls Selected on it
        /// without a null check.
        /// </summary>
        internal MenuPage Host { get; set; }

        public MenuCell()
        {
            faIcon = new FontAwesomeIcon
            {
                YAlign = TextAlignment.Center,
                TextColor = Color.White
            };
            label = new Label
            {
                YAlign = TextAlignment.Center,
                TextColor = Color.White
            };

            View = new StackLayout
            {
                BackgroundColor = new Color(0.2, 0.2, 0.2),
                Padding = new Thickness(25, 0, 0, 0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    faIcon,
                    label
                }
            };
        }

        protected override void OnTapped()
        {
            base.OnTapped();
            // The host identifies the chosen entry by its visible text, so two cells with the same
            // Text look the same to it.
            Host.Selected(label.Text);
        }
    }
}
