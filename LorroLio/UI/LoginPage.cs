/*
 * Sends the username and password through ServerCallButton and on success asks the ILoginManager
 * to swap the app's main page. "Create account" posts the "Create" message with this page as a
 * ContentPage sender.
 */
using Xamarin.Forms;

namespace LorroLio.UI
{
    /// <summary>
    /// Logs in with a username and password, then shows the main page. "Create account" switches
    /// LoginModalPage to the create-account page.
    /// </summary>
    class LoginPage : ContentPage
    {
        public LoginPage(ILoginManager ilm)
        {
            this.Style = AppStyle.NavigationPageStyle;
            Title = "Log in";
            // 20 top padding on iOS only, 0 on the other platforms.
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5);

            Frame pageTitleFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Log in",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };

            Entry usernameEntry = new Entry { Placeholder = "Username", Keyboard = Keyboard.Email };
            Entry passwordEntry = new Entry { Placeholder = "Password", IsPassword = true };

            var indicator = new ActivityIndicator { Color = Color.Black };

            Button loginButton = new Button
            {
                Text = "Log in",
                Style = AppStyle.PrimaryButton
            };
            loginButton.Clicked += (sender, e) =>
            {
                // Read on the UI thread before the call runs off it; empty fields are sent as
                // empty strings, not null.
                string username = usernameEntry.Text ?? "";
                string password = passwordEntry.Text ?? "";
                // Authenticate's out error is set before the tuple reads it; onSuccess runs back
                // on the UI thread, where ShowMainPage replaces MainPage.
                ServerCallButton.Run(this, loginButton, indicator, "Log in",
                    () => (DorvaTia.Instance.Authenticate(username, password, out var error), error),
                    () => ilm.ShowMainPage());
            };

            Button createButton = new Button
            {
                Text = "Create account",
                Style = AppStyle.SecondaryButton
            };
            createButton.Clicked += (sender, e) =>
            {
                // Only subscribers that use ContentPage as the sender type receive a
                // Send<ContentPage> message.
                MessagingCenter.Send<ContentPage>(this, "Create");
            };

            Content = new StackLayout
            {
                Children =
                {
                    pageTitleFrame,
                    usernameEntry,
                    passwordEntry,
                    loginButton,
                    indicator,
                    createButton
                }
            };
        }
    }
}
