/*
 * Builds a horizontal settings row with a 50-point user icon followed by the given name, and shows
 * "Anonymous user" when the name is empty.
 */
using Xamarin.Forms;

namespace LorroLio.UI.Components
{
    /**
     * Shows the user's name next to a user icon on the settings screen.
     **/
    class SettingsUserView : ContentView
    {
        public SettingsUserView(string Username)
        {
            // Only the empty string is replaced; a null Username is passed on to the label as
            // null.
            Label userLabel = new Label()
            {
                Text = Username == "" ? "Anonymous user" : Username,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
            };

            // The padding is five units above and below, with five units between icon and name.
            StackLayout layout = new StackLayout
            {
                Padding = new Thickness(0, 5, 0, 5),
                Spacing = 5,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    new FontAwesomeIcon(null)
                    {
                        Text = FontAwesomeIcon.Icon.FAUser,
                        FontSize = 50,
                        TextColor = Color.Black,
                        Margin = new Thickness(5, 0, 15, 0),
                    },
                    userLabel
                }
            };

            Content = layout;
        }
    }
}
