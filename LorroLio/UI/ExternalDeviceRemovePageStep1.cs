/*
 * Confirmation page for removing the paired beacon, which also shows dongle firmware details and
 * leads to the firmware updater. The body text reads the paired name from Settings when the page
 * is built, so it reflects the pairing at that moment. Un-pair clears the stored pairing and
 * beacon settings, has the geofence service reconfigure its beacons, tells the backend, then pops
 * back; Cancel only pops. Update Firmware puts FirmwareUpdateMonitor in this page's place in the
 * navigation stack.
 */
using LorroLio.Helpers;
using LorroLio.Services;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace LorroLio.UI
{
    class ExternalDeviceRemovePageStep1 : ContentPage
    {
        public ExternalDeviceRemovePageStep1()
        {
            Style = AppStyle.NavigationPageStyle;

            // Top padding is 20 on iOS and 0 on Android and Windows Phone, the order OnPlatform
            // takes its values in; with the navigation bar hidden, the page draws its own title
            // frame.
            Padding = new Thickness(10, Device.OnPlatform<int>(20, 0, 0), 10, 5);
            NavigationPage.SetHasNavigationBar(this, false);

            Frame labelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Un-pair Trackwise Beacon",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };
            Frame textLabelFrame = new Frame
            {
                Style = AppStyle.PageBodyLabelFrameStyle,
                Content = new Label
                {
                    Text = "Are you sure you want to unpair beacon " + Settings.PairedExternalDeviceName,
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };

            Button unpairButton = new Button
            {
                Text = "Un-pair",
                Style = AppStyle.PrimaryButton
            };
            // With RequireBeaconForGpsStart and EnableiBeaconScan both false, ReConfigureBeacons
            // runs against settings that no longer name a beacon.
            unpairButton.Clicked += (sender, e) =>
            {
                Settings.PairedExternalDeviceName = "";
                Settings.PairedExternalDeviceId = "";
                Settings.RequireBeaconForGpsStart = false;
                Settings.EnableiBeaconScan = false;

                var geolocationService = DependencyService.Get<IGeofenceService>();
                geolocationService.ReConfigureBeacons();

                // update backend
                Dictionary<string, string> message = new Dictionary<string, string>();
                message.Add("DongleUnPaired", "");
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.Hello, message);
                // Pops without awaiting, returning to the page that pushed this one.
                Navigation.PopAsync();
            };

            Button cancelButton = new Button
            {
                Text = "Cancel",
                Style = AppStyle.SecondaryButton
            };

            cancelButton.Clicked += (sender, e) =>
            {
                Navigation.PopAsync();
            }; 
            
            Button updateFirmwareButton = new Button
            {
                Text = "Update Firmware",
                Style = AppStyle.SecondaryButton
            };

            updateFirmwareButton.Clicked += (sender, e) =>
            {
                // The top of the stack is captured before pushing, so it is this page; removing it
                // after the push means Back from the firmware monitor goes to the page below
                // rather than here.
                var thisPage = Navigation.NavigationStack.Last();
                Navigation.PushAsync(new FirmwareUpdateMonitor());
                Navigation.RemovePage(thisPage);
            };

            Frame statusLabelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Dongle Info",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };

            string currentDongleFirmware = "";
            // With no stored firmware version the label stays blank instead of showing a bare
            // "Current Firmware:" prefix.
            if (Settings.NorderioDongleFirmwareVersion != "")
            {
                currentDongleFirmware = "Current Firmware: " + Settings.NorderioDongleFirmwareVersion;
            }

            Frame statusTextLabelFrame = new Frame
            {
                Style = AppStyle.PageBodyLabelFrameStyle,
                Content = new Label
                {
                    Text = currentDongleFirmware,
                    Style = AppStyle.PageBodyTextLabelStyle                   
                }
            };


            // Shown straight from Settings, with no check for an empty value.
            Frame statusTextLabelFrame2 = new Frame
            {
                Style = AppStyle.PageBodyLabelFrameStyle,
                Content = new Label
                {
                    Text = "Latest Firmware: " + Settings.LatestDongleFirmware,
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };

            // Children stack top to bottom in this order, so the firmware section sits below the
            // Un-pair and Cancel buttons.
            StackLayout blueToothScanStackLayout = new StackLayout
            {
                Children =
                {
                    labelFrame, textLabelFrame, unpairButton, cancelButton,statusLabelFrame,statusTextLabelFrame,statusTextLabelFrame2, updateFirmwareButton
                }
            };

            Content = blueToothScanStackLayout;

        }
    }
}
