/*
 * Builds the terms-and-conditions page shown to a user who is not yet signed in. The page has a
 * title, a short prompt, scrollable terms text, and accept and decline buttons. The activation
 * code passed in is not used here; it is only carried forward to NonAuthWelcomeStep2 when the user
 * accepts. Declining shows an alert and leaves the user on this page, so accepting is the only way
 * forward.
 */
using Xamarin.Forms;

namespace LorroLio.UI
{
    class NonAuthWelcomeStep1 : ContentPage
    {
        /// <summary>
        /// The whole page is built once here, and activationCode is kept only through the accept
        /// handler's closure.
        /// </summary>
        public NonAuthWelcomeStep1(string activationCode)
        {
            this.Style = AppStyle.NavigationPageStyle;
            // Device.OnPlatform takes the iOS, Android and Windows Phone values in that order, so
            // the top padding is 20 on iOS and 0 elsewhere.
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5);

            // With the navigation bar hidden, there is no bar back button, and the page content
            // begins at the top of the screen.
            NavigationPage.SetHasNavigationBar(this, false);
            Frame pageTitleFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Terms and conditions",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };

            Frame pageBodylabelFrame = new Frame
            {
                Style = AppStyle.PageBodyLabelFrameStyle,
                Content = new Label
                {
                    Text = "To use this app you'll need to accept the terms and conditions.",
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };

            Button acceptButton = new Button
            {
                Text = "Accept",
                Style = AppStyle.PrimaryButton,
                AutomationId = "NonAuthWelcomeStep1Accept"
            };
            // PushAsync only works when this page sits inside a NavigationPage. Its task is not
            // awaited, so the handler returns before the next page appears.
            acceptButton.Clicked += (sender, e) =>
            {
                Navigation.PushAsync(new NonAuthWelcomeStep2(activationCode));
            };

            Button declineButton = new Button
            {
                Text = "No Thanks",
                Style = AppStyle.SecondaryButton
            };
            // Declining only shows an alert. It does not navigate, close the app or change any
            // state.
            declineButton.Clicked += (sender, e) =>
            {
                DisplayAlert("Alert", "You must accept the terms and conditions before you can use the app.", "OK");
            };
            // Children stack top to bottom in the listed order.
            var stackLayout = new StackLayout
            {
                Children =
                {
                    pageTitleFrame,
                    pageBodylabelFrame,
                        new ScrollView () {
                            VerticalOptions = LayoutOptions.StartAndExpand,
                            Content = new Label {
                                Text = "Integer lobortis non elit vitae molestie. Ut laoreet malesuada sem, a consectetur lacus lobortis nec. Aenean vel feugiat lorem. Sed ullamcorper luctus massa. Phasellus tortor lorem, malesuada a elementum sit amet, aliquet nec ipsum. Vivamus ac mauris et orci ullamcorper volutpat. Aliquam pellentesque non tortor non fringilla. Lorem ipsum dolor sit amet, consectetur adipiscing elit.\r\n\r\nNunc vitae neque sit amet nunc hendrerit feugiat. Morbi vulputate, sapien non consectetur interdum, dui quam mattis tellus, vel rutrum magna erat quis metus. Pellentesque habitant morbi tristique senectus et netus et malesuada fames ac turpis egestas. Phasellus non urna id urna lobortis placerat eu sed quam. Fusce eu libero semper, feugiat nisl quis, tristique augue. Vestibulum egestas enim ipsum, vel ornare arcu pulvinar sed. Etiam pulvinar sed ex vel vehicula. Vivamus interdum leo eros. Vestibulum accumsan eros a pellentesque condimentum. Sed tempor sed augue vel condimentum. Mauris sem nibh, ullamcorper at ullamcorper ac, tempus non enim.\r\n\r\nAenean dui felis, tincidunt eget tellus eu, pretium consectetur nibh. Donec ac odio dui. Nulla sit amet tempor diam. Praesent sed pharetra arcu. Maecenas feugiat eu quam et venenatis. Nulla suscipit ante nisl, sit amet venenatis neque accumsan sit amet. Sed sed iaculis augue. Duis et dui vel mauris ultrices vulputate vel eget mi. Quisque nec molestie nisi. Vivamus id aliquet ipsum. Sed mattis sapien vel lacus mattis, ac porttitor purus consectetur. Maecenas gravida orci lectus, et egestas ante hendrerit sed. Curabitur ullamcorper tortor elementum consequat aliquet. Mauris eu sollicitudin ligula.\r\n\r\nNulla tristique eu arcu ut tempus. Nullam vitae posuere erat. Nullam id enim sed justo congue egestas vel a nulla. Donec sapien eros, gravida eget nibh nec, porttitor tempor urna. Maecenas magna nisl, ullamcorper at eros eget, interdum suscipit neque. Sed nec ullamcorper purus, sed placerat odio. Ut convallis vel magna eu tristique. Suspendisse potenti. Proin at molestie justo. Donec accumsan vitae mi et sagittis. Aenean scelerisque eros nec risus vestibulum, at facilisis quam imperdiet. Nunc egestas metus nulla, nec dignissim quam euismod feugiat. Donec eu arcu erat. Etiam tellus odio, viverra et ipsum at, lobortis eleifend ex.",
                                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                            }
                        },
                        acceptButton,
                        declineButton
                }
            };

            // The page shows nothing until the built layout is assigned as its content.
            Content = stackLayout;
        }
    }
}
