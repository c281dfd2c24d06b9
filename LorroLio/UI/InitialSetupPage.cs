/*
 * Registers the device as an anonymous client. The page binds a label, a Continue button and a
 * busy indicator to an ActivityPageViewModel. A background task then waits 2.5 seconds, calls
 * RegisterAnonymousClient and writes the outcome into the view model.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace LorroLio.UI{
	internal class InitialSetupPage : ContentPage{
		private DorvaTia auth;
		private bool IsWorking = true;

		public InitialSetupPage (ILoginManager ilm) {
			Style  = AppStyle.NavigationPageStyle;
			auth = DorvaTia.Instance;
			ViewModel = new ActivityPageViewModel{LabelText = "Attempting to register as new device"};
			BindingContext = ViewModel;
			var button = new Button{ Text = "Continue", IsEnabled = false};
			// Continue stays disabled until a successful registration sets ButtonEnabled; clicking
			// it hands control to ShowMainPage.
			button.SetBinding (Button.IsEnabledProperty, "ButtonEnabled");
			button.Clicked += (object sender, EventArgs args) => {ilm.ShowMainPage();};
			var label = new Label ();
			label.SetBinding (Label.TextProperty, "LabelText");
			var indicator = new ActivityIndicator{Color = Color.Black};
			indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy");
			indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
			var stackLayout = new StackLayout{HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.White};
			stackLayout.Children.Add(label);
			stackLayout.Children.Add(button);
			stackLayout.Children.Add(indicator);
			Content = stackLayout;

			Task.Run(async () => {
				await RegisterAfterDelayAsync();
			});

		}

		private ActivityPageViewModel ViewModel { get; set; }

		private async Task RegisterAfterDelayAsync()
		{

			ViewModel.IsBusy = true;

			// RegisterClient runs as the continuation after the 2500 ms delay, and IsBusy is
			// cleared only after it returns.
			await Task.Delay (2500).ContinueWith(RegisterClient);

			ViewModel.IsBusy = false;
		}

		void RegisterClient(Task task) {
			string error = "";
			bool registered = auth.RegisterAnonymousClient("", "", "", "", out error);

			// On failure the error text from the out parameter is appended to the label.
			if (!registered) {
				ViewModel.LabelText = "Error registering client "+error;
				ViewModel.ButtonEnabled = false;
			} else {
				ViewModel.LabelText = "Client Registered";
				ViewModel.ButtonEnabled = true;

			}
		}

	}
}
