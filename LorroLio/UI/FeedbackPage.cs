/*
 * Shows a driving feedback web page. The constructor starts a background task that fetches a key,
 * then builds the page on the main thread: an error label when the key is null or empty, and
 * otherwise a web view with a loading indicator above it.
 */
using System;
using Xamarin.Forms;
namespace LorroLio.UI {
	internal class FeedbackPage : ContentPage {
		internal FeedbackPage () {
			Title = "Driving Feedback";

			// LoadContent waits synchronously for the key, so it runs on a pool thread rather than
			// in the constructor.
			System.Threading.Tasks.Task.Run (async () => {
				await System.Threading.Tasks.Task.Delay (0);
				LoadContent ();
			});


			// Top padding is 30 on iOS and 0 on the other platforms.
			Padding = new Thickness (0, Device.OnPlatform (30, 0, 0), 0, 0);

		}
		void LoadContent () {
			var magicKey = LorroLio.DataAccess.TripManagement.GetDriverFeedbackMagicKey ().Result;

			Device.BeginInvokeOnMainThread (() => {
				if (string.IsNullOrEmpty (magicKey)) {
					Label errorLabel = new Label { Text = "Error Loading Data" };
					StackLayout stackLayout = new StackLayout ();
					stackLayout.Children.Add (errorLabel);
					Content = stackLayout;
				} else {

					StackLayout sl = new StackLayout ();

					WebView wv = new WebView {
						VerticalOptions = LayoutOptions.FillAndExpand,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Source = new UrlWebViewSource { Url = LorroLio.Helpers.Settings.ServerUrl ("https://portal.example/MobileApi/GetDriverFeedback/" + magicKey) }

					};

					Label pageLoadingLabel = new Label { Text = "Loading....", HorizontalOptions = LayoutOptions.CenterAndExpand };

					ActivityIndicator pageLoadingIndicator = new ActivityIndicator { IsRunning = true };

					StackLayout loadingIndicatorLayout = new StackLayout { Children = { pageLoadingIndicator, pageLoadingLabel }, HorizontalOptions = LayoutOptions.CenterAndExpand };

					var loadingLayout = loadingIndicatorLayout;
					loadingLayout.IsVisible = true;

					// Hides the loading row once the web view finishes a navigation.
					wv.Navigated += (s,e) =>{
						pageLoadingIndicator.IsRunning = false;
						loadingLayout.IsVisible =  false;
					};


					StackLayout stackLayout = new StackLayout {HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
					stackLayout.Children.Add (loadingLayout);
					stackLayout.Children.Add (wv);
					Content = stackLayout;
				}

			});

		}
	}
}
