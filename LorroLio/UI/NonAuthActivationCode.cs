/*
 * Builds the first page a signed-out user sees. Submit sends the code to the server and, if it is
 * accepted, pushes the next welcome page with that code; the other two buttons push the login page
 * and the code-free registration page onto the same navigation stack.
 */
using Xamarin.Forms;

namespace LorroLio.UI
{
    /// <summary>
    /// The signed-out first page: checks the activation code with the server and goes on to the
    /// terms. It also leads to the two other ways in: logging in and registering without a code.
    /// </summary>
    class NonAuthActivationCode : ContentPage
    {
        public NonAuthActivationCode()
        {
            this.Style = AppStyle.NavigationPageStyle;
            // Top padding 20 on iOS, 0 on the other platforms.
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5);

            // Hides the bar of the NavigationPage the App wraps this page in, so no title or back
            // button shows.
            NavigationPage.SetHasNavigationBar(this, false);
            Frame pageTitleFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Activation code",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };

            Frame pageBodylabelFrame = new Frame
            {
                Style = AppStyle.PageBodyLabelFrameStyle,
                Content = new Label
                {
                    Text = "Enter the activation code you were given to start using the app.",
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };

            Entry codeEntry = new Entry
            {
                Placeholder = "Activation code"
            };

            var indicator = new ActivityIndicator { Color = Color.Black };

            Button submitButton = new Button
            {
                Text = "Submit",
                Style = AppStyle.PrimaryButton
            };
            submitButton.Clicked += (sender, e) =>
            {
                // Read on the UI thread before the server call leaves it; a blank entry is sent as
                // an empty string.
                string code = codeEntry.Text ?? "";
                // Only an accepted code is passed on: the push happens in onSuccess, back on the
                // UI thread.
                ServerCallButton.Run(this, submitButton, indicator, "Activation code",
                    () => (DorvaTia.Instance.CheckAppActivationCode(code, out var error), error),
                    () => Navigation.PushAsync(new NonAuthWelcomeStep1(code)));
            };

            Button loginButton = new Button
            {
                Text = "Log in",
                Style = AppStyle.SecondaryButton
            };
            loginButton.Clicked += (sender, e) =>
            {
                // Application.Current is the App, which implements ILoginManager; any other
                // Application would make this cast throw.
                Navigation.PushAsync(new LoginModalPage((ILoginManager)Application.Current));
            };

            Button noCodeButton = new Button
            {
                Text = "Register without a code",
                Style = AppStyle.SecondaryButton
            };
            noCodeButton.Clicked += (sender, e) =>
            {
                // Both pages get the same App, so either can call ShowMainPage once the user is
                // in.
                Navigation.PushAsync(new InitialSetupPage((ILoginManager)Application.Current));
            };

            Content = new StackLayout
            {
                Children =
                {
                    pageTitleFrame,
                    pageBodylabelFrame,
                    codeEntry,
                    submitButton,
                    indicator,
                    loginButton,
                    noCodeButton
                }
            };
        }
    }
}
