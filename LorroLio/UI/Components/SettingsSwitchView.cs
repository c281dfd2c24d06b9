/*
 * A settings row with a styled label on the left and a switch on the right. The cell exposes the
 * switch state as On and the label as Text, and re-raises the switch's Toggled event as its own.
 */
using System;

using Xamarin.Forms;
using LorroLio.UI;

namespace LorroLio.UI.Components
{
    internal class SettingsSwitchView : ViewCell
    {
        Switch toggle;
        Label label;

        public event EventHandler<ToggledEventArgs> Toggled;

        public bool On
        {
            get { return toggle.IsToggled; }
            set { toggle.IsToggled = value; }
        }

        public String Text
        {
            get { return label.Text; }
            set { label.Text = value; }
        }

        public SettingsSwitchView()
        {
            label = new Label
            {
                Style= AppStyle.SettingSwitchLabelStyle,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

    		// Must run before the layout is built: the stack's Children include toggle, which
    		// stays null until CreateToggle assigns it.
    		CreateToggle();
		    View = new StackLayout
		    {
			    Padding = new Thickness(15, 10),
			    Orientation = StackOrientation.Horizontal,
			    VerticalOptions = LayoutOptions.Center,
			    Children =
			    {
				    label,
				    toggle
			    }
		    };
	}

	void CreateToggle()
	{
		toggle = new Switch
		{
			HorizontalOptions = LayoutOptions.EndAndExpand
		};
	    // Forwards the same ToggledEventArgs with this cell as sender; with no subscribers nothing
	    // is raised. Setting On from code changes the switch, so it raises this too.
	    toggle.Toggled += (sender,e) =>
	    {
		    if (Toggled != null)
			    Toggled(this, e);
	    };
	}


    }
}
