/*
 * First step of beacon pairing: a static instructions page whose Start pairing button moves on to
 * the scanning page. Nothing is stored or scanned here.
 */
using System.Linq;
using Xamarin.Forms;

namespace LorroLio.UI
{
    class ExternalDeviceSelectPageStep1 : ContentPage
    {
        Button acceptButton;

        public ExternalDeviceSelectPageStep1()
        {

            NavigationPage.SetHasNavigationBar(this, true);

            Style = AppStyle.NavigationPageStyle;

            Padding = new Thickness(10, Device.OnPlatform<int>(20, 0, 0), 10, 5);

            Frame labelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Pair with Trackwise Beacon",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };
            Frame textLabelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "To start pairing with a beacon make sure it is plugged in to the vehicle and the ignition is on, the device should flash red indicating it is ready to pair.\r\n\r\nPlease make sure that bluetooth is enabled on your phone.",
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };


            acceptButton = new Button
            {
                Text = "Start pairing",
                VerticalOptions = LayoutOptions.End,
                Style = AppStyle.PrimaryButton
            };
            acceptButton.Clicked += OnSubmitButtonClicked;


            StackLayout blueToothScanStackLayout = new StackLayout
            {
             
                Children =
                {
                    labelFrame, textLabelFrame, acceptButton
                }
            };

            Content = blueToothScanStackLayout;

        }

        /// <summary>
        /// Takes the top page, which is this one, before pushing ExternalDeviceSelectPageStep2,
        /// then removes it, so the scan page takes its place in the stack and Back skips these
        /// instructions; the push is not awaited.
        /// </summary>
        void OnSubmitButtonClicked(object sender, System.EventArgs e)
        {
            var thisPage = Navigation.NavigationStack.Last();
            Navigation.PushAsync(new ExternalDeviceSelectPageStep2());
            Navigation.RemovePage(thisPage);
        }
    }
}
