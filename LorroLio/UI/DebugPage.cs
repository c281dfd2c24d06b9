/*
 * Shows a diagnostic readout of the paired external device's name and connection state, along with
 * stored orientation, heartbeat and geofence values. The constructor places one label in a padded
 * stack, fills it at once, then starts a repeating five-second timer that rebuilds the whole text.
 */
using System;
using LorroLio.Services;
using Xamarin.Forms;
using LorroLio.Helpers;

namespace LorroLio.UI
{
	class DebugPage: ContentPage
    {
        Label textBox;
        NorderioExternalDeviceManager devMgr;

		public DebugPage()
		{
            devMgr = NorderioExternalDeviceManager.Instance;

            NavigationPage.SetHasNavigationBar(this, true);
            textBox = new Label();

            // Returning true schedules the callback again, so the readout refreshes every five
            // seconds.
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>{
                UpdateUI();
                return true;
            });

            StackLayout contentLayout = new StackLayout
            {
                Padding = new Thickness(20),
                Children = { textBox },
                VerticalOptions = LayoutOptions.StartAndExpand
            };

            Content = contentLayout;
            // Fills the label straight away so values appear before the first timer tick.
            UpdateUI();
        }

        void UpdateUI()
        {
            // Each refresh builds the text from scratch, so the label shows current values rather
            // than piling up old ones.
            String text = "";


            text += "Device Name: " + Settings.PairedExternalDeviceName;
            text += "\r\n";
            text += "Device Connected: " + devMgr.CurrentDeviceState.IsConnected;
            text += "\r\n";
            text += "LastOrientationDate: " + Settings.LastOrientationDate;
            text += "\r\n";
            text += "ResetOrientation: " + Settings.ResetOrientation;
            text += "\r\n";
            text += "LastHeartBeat: " + Settings.LastHeartBeat;

            text += "\r\n";
            text += "\r\n";
            text += "LastGeoFence: " + Settings.LastGeofenceLatitude + "," + Settings.LastGeofenceLongitude;


            textBox.Text = text;

        }


    }
}
