/*
 * Collects name, email and activation code, sends them to the server through ServerCallButton, and
 * on success tells the user to log in. Both buttons post the "Login" message with this page as a
 * ContentPage sender.
 */
using Xamarin.Forms;

namespace LorroLio.UI
{
    /// <summary>
    /// Creates an account for the user's name and email under an activation code; the user then
    /// logs in. "Log in" switches LoginModalPage back to the login page.
    /// </summary>
    class CreateAccountPage : ContentPage
    {
        public CreateAccountPage(ILoginManager ilm)
        {
            this.Style = AppStyle.NavigationPageStyle;
            Title = "Create account";
            // Device.OnPlatform takes iOS, Android and Windows Phone values: 20 top padding on
            // iOS, 0 elsewhere.
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5);

            Frame pageTitleFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Create account",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };

            Entry firstNameEntry = new Entry { Placeholder = "First name" };
            Entry lastNameEntry = new Entry { Placeholder = "Last name" };
            // The email keyboard is only a layout hint; nothing here checks the address.
            Entry emailEntry = new Entry { Placeholder = "Email", Keyboard = Keyboard.Email };
            Entry codeEntry = new Entry { Placeholder = "Activation code" };

            var indicator = new ActivityIndicator { Color = Color.Black };

            Button createButton = new Button
            {
                Text = "Create account",
                Style = AppStyle.PrimaryButton
            };
            createButton.Clicked += (sender, e) =>
            {
                // The texts are read on the UI thread before the call moves off it, and null
                // becomes an empty string, so the server gets no nulls.
                string firstName = firstNameEntry.Text ?? "";
                string lastName = lastNameEntry.Text ?? "";
                string email = emailEntry.Text ?? "";
                string code = codeEntry.Text ?? "";
                // The tuple's parts are evaluated left to right, so error is set by the out
                // argument before it is read.
                ServerCallButton.Run(this, createButton, indicator, "Create account",
                    () => (DorvaTia.Instance.RegisterClient(false, firstName, lastName, email, code, out var error), error),
                    async () =>
                    {
                        // The async lambda awaits the alert, so the "Login" message goes only
                        // after the user dismisses it.
                        await DisplayAlert("Create account", "Your account has been created. Log in to continue.", "OK");
                        MessagingCenter.Send<ContentPage>(this, "Login");
                    });
            };

            Button loginButton = new Button
            {
                Text = "Log in",
                Style = AppStyle.SecondaryButton
            };
            loginButton.Clicked += (sender, e) =>
            {
                MessagingCenter.Send<ContentPage>(this, "Login");
            };

            Content = new StackLayout
            {
                Children =
                {
                    pageTitleFrame,
                    firstNameEntry,
                    lastNameEntry,
                    emailEntry,
                    codeEntry,
                    createButton,
                    indicator,
                    loginButton
                }
            };
        }
    }
}
