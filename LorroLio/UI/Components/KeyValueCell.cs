/*
 * A table cell that shows a fixed key on the left and a value on the right. The value label is
 * kept in a field so UpdateValue can replace its text later, while the key cannot change after
 * construction.
 */
using System;

using Xamarin.Forms;
using LorroLio.UI;

namespace LorroLio.UI.Components
{
    internal class KeyValueCell : ViewCell
    {
        Label label;

        public KeyValueCell(string key, String value)
        {
            label = new Label
            {
                Style = AppStyle.SettingSwitchLabelStyle,
                Text = value,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            this.View = new StackLayout
            {
                Padding = new Thickness(15, 10),
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Style = AppStyle.SettingSwitchLabelStyle, Text = key, HorizontalOptions = LayoutOptions.StartAndExpand },
                    label
                }
            };
        }
        /// <summary>
        /// Changes only the displayed text; the layout is not rebuilt.
        /// </summary>
        public void UpdateValue(String value)
        {
            this.label.Text = value;
        }


    }
}
