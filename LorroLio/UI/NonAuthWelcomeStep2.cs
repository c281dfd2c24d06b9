/*
 * Collects the user's name and email and registers the device under the activation code handed in
 * by the previous page. The server call goes through ServerCallButton; on success the App replaces
 * its main page, which drops the signed-out navigation stack holding this page.
 */
using Xamarin.Forms;

namespace LorroLio.UI
{
    /// <summary>
    /// Second first-run page: registers this device with the user's name and email under the
    /// activation code accepted in step 1, then shows the main page.
    /// </summary>
    class NonAuthWelcomeStep2 : ContentPage
    {
        public NonAuthWelcomeStep2(string activationCode)
        {
            this.Style = AppStyle.NavigationPageStyle;
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5);

            // With no navigation bar, no title or back button shows.
            NavigationPage.SetHasNavigationBar(this, false);
            Frame pageTitleFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "About you",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };

            Frame pageBodylabelFrame = new Frame
            {
                Style = AppStyle.PageBodyLabelFrameStyle,
                Content = new Label
                {
                    Text = "Tell us your name and email address to finish setting up the app.",
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };

            Entry firstNameEntry = new Entry { Placeholder = "First name" };
            Entry lastNameEntry = new Entry { Placeholder = "Last name" };
            // The email keyboard is a layout hint only; nothing here checks the address.
            Entry emailEntry = new Entry { Placeholder = "Email", Keyboard = Keyboard.Email };

            var indicator = new ActivityIndicator { Color = Color.Black };

            // The button stays disabled while the call runs, so a second press cannot start
            // another registration.
            Button registerButton = new Button
            {
                Text = "Register",
                Style = AppStyle.PrimaryButton
            };
            registerButton.Clicked += (sender, e) =>
            {
                // Read on the UI thread before the call runs off it; empty entries become empty
                // strings.
                string firstName = firstNameEntry.Text ?? "";
                string lastName = lastNameEntry.Text ?? "";
                string email = emailEntry.Text ?? "";
                // activationCode is captured from the constructor, so each press reuses the code
                // accepted earlier; the out error is set before the tuple reads it.
                ServerCallButton.Run(this, registerButton, indicator, "Registration",
                    () => (DorvaTia.Instance.RegisterAnonymousClient(firstName, lastName, email, activationCode, out var error), error),
                    () => ((ILoginManager)Application.Current).ShowMainPage());
            };

            Content = new StackLayout
            {
                Children =
                {
                    pageTitleFrame,
                    pageBodylabelFrame,
                    firstNameEntry,
                    lastNameEntry,
                    emailEntry,
                    registerButton,
                    indicator
                }
            };
        }
    }
}
