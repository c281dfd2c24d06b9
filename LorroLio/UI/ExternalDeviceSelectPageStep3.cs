/*
 * Final pairing step, shown once a device has been chosen. Building the page reports the pairing
 * to the backend and starts a trip with reason NorderioBeaconTap, so each construction repeats
 * both actions. Finish removes the page from the navigation stack, returning to whatever lay
 * beneath.
 */
using LorroLio.Services;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace LorroLio.UI
{
    class ExternalDeviceSelectPageStep3 : ContentPage
    {
        Button acceptButton;

        public ExternalDeviceSelectPageStep3(string deviceName)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            Style = AppStyle.NavigationPageStyle;

            Padding = new Thickness(10, Device.OnPlatform<int>(20, 0, 0), 10, 5);



            // Sends a Hello message whose DonglePaired key carries the chosen device name; this
            // runs in the constructor, before any of the page's UI exists.
            Dictionary<string, string> message = new Dictionary<string, string>();
            message.Add("DonglePaired", deviceName);
            DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.Hello, message);

            // The trip is started as soon as the page is built, not when Finish is tapped.
            NorderioCoreLocation.Instance.StartTrip(AutoStartReason.NorderioBeaconTap);

            Frame labelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Pairing complete",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };
            Frame textLabelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Your phone is now paired with device " + deviceName + ".\r\n\r\nThe device will be used when recording future driving.",
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };


            acceptButton = new Button
            {
                Text = "Finish",
                VerticalOptions = LayoutOptions.End,
                Style = AppStyle.PrimaryButton
            };
            acceptButton.Clicked += OnSubmitButtonClicked;


            StackLayout blueToothScanStackLayout = new StackLayout
            {
                Children =
                {
                    labelFrame, textLabelFrame,acceptButton
                }
            };

            Content = blueToothScanStackLayout;

        }

        /// <summary>
        /// Removes the top page, which is this one since it replaced the scan page, leaving the
        /// page that opened the pairing flow on top.
        /// </summary>
        void OnSubmitButtonClicked(object sender, System.EventArgs e)
        {
            var thisPage = Navigation.NavigationStack.Last();
            Navigation.RemovePage(thisPage);
        }
    }
}
