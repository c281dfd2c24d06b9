/*
 * Builds a list row for an external device: a padded horizontal stack holding a black, styled
 * label whose text is bound to the Name property of the row's binding context.
 */
using Xamarin.Forms;
using LorroLio.UI;

namespace LorroLio.UI.Components
{
    internal class ExternalDeviceListItemCell : ViewCell
    {
        public ExternalDeviceListItemCell()
        {
            var nameLabel = new Label { Style = AppStyle.NavigationPageStyle, TextColor = Color.Black, HorizontalOptions = LayoutOptions.StartAndExpand };
            var rssiLabel = new Label { HorizontalOptions = LayoutOptions.StartAndExpand };

            // Binding paths are resolved against whatever the owning list assigns as this cell's
            // BindingContext.
            nameLabel.SetBinding(Label.TextProperty, "Name");
            rssiLabel.SetBinding(Label.TextProperty, "Rssi");

            this.View = new StackLayout
            {
                Padding = new Thickness(20, 0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    nameLabel
                }
            };
        }
    }
}
