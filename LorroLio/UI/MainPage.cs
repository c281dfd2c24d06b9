/*
 * Home screen for trip tracking, laid out as a five-row, two-column grid holding a start/stop
 * button, trip distance and duration, menu buttons and a status label. A loop started in the
 * constructor polls NorderioCoreLocation.Instance once a second and rewrites the button and labels
 * from it. The button handler only starts or stops a trip and disables itself until the next poll.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using LorroLio.UI.Components;
using System.Threading;
using Plugin.BLE;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace LorroLio.UI {
	internal class MainPage : ContentPage {
		Button startStopButton;
		Label tripOdo;
		Label tripDuration;
		Label externalLabel;

		public MainPage () {
			Style = AppStyle.NavigationPageStyle;
			NavigationPage.SetHasNavigationBar (this, false);
			Title = "Norderio Track";
			var s = new Style (typeof(Button));
			s.Setters.Add (new Setter { Property = Button.BackgroundColorProperty, Value = new Color (.7215686274509804, .8588235294117647, .8509803921568627) });
			s.Setters.Add (new Setter { Property = Button.BorderRadiusProperty, Value = 0 });
			s.Setters.Add (new Setter { Property = Button.HeightRequestProperty, Value = 42 });
			startStopButton = new Button {
				Text = "START",
				TextColor = Color.White,
				Style = s
			};
			startStopButton.Clicked += StartStopClicked;

			tripOdo = new Label {
				Text = "0.00 KM",
				FontSize = Device.GetNamedSize (NamedSize.Medium, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Start,
				TextColor = Color.Black,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			tripDuration = new Label {
				Text = "00:00:00",
				FontSize = Device.GetNamedSize (NamedSize.Medium, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.End,
				TextColor = Color.Black,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			externalLabel = new Label {
				Text = "Not Connected",
				FontSize = Device.GetNamedSize (NamedSize.Medium, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.End,
				TextColor = Color.Black,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};


			var tripListButton = new MainMenuButton ("Trips", FontAwesomeIcon.Icon.FAList);
			tripListButton.Clicked += DoTripList;
			var achButton = new MainMenuButton ("Achievements", FontAwesomeIcon.Icon.FATrophy);
			var settButton = new MainMenuButton ("Settings", FontAwesomeIcon.Icon.FACog);
			settButton.Clicked += DoSettings;
			var feedbackButton = new MainMenuButton ("Feedback", FontAwesomeIcon.Icon.FAMicrophone);


			// Starts UpdateThread on the UI synchronization context; its awaits resume there, so
			// the label updates run on the UI thread.
			Task.Factory.StartNew (() => UpdateThread (), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext ());

			// Top padding is 20 on iOS, 10 on Android and 0 otherwise.
			Padding = new Thickness (10, Device.OnPlatform (20, 10, 0), 10, 5);

			var grid = new Grid {
				RowSpacing = 1,
				ColumnSpacing = 1
			};
			grid.RowDefinitions.Add (new RowDefinition {
				Height = new GridLength (100)
			});
			grid.RowDefinitions.Add (new RowDefinition {
				Height = new GridLength (40)
			});

			grid.RowDefinitions.Add (new RowDefinition {
				Height = new GridLength (120)
			});
			grid.RowDefinitions.Add (new RowDefinition {
				Height = new GridLength (120)
			});
			grid.RowDefinitions.Add (new RowDefinition {
				Height = new GridLength (80)
			});

			grid.ColumnDefinitions.Add (new ColumnDefinition {
				Width = new GridLength (1, GridUnitType.Star)
			});
			grid.ColumnDefinitions.Add (new ColumnDefinition {
				Width = new GridLength (1, GridUnitType.Star)
			});

			// Row 0 holds start/stop across both columns, row 1 distance and duration, rows 2 and
			// 3 the menu buttons, and row 4 the status label in the first column.
			grid.Children.Add (startStopButton, 0, 0);
			Grid.SetColumnSpan (startStopButton, 2);
			grid.Children.Add (tripOdo, 0, 1);
			grid.Children.Add (tripDuration, 1, 1);
			grid.Children.Add (tripListButton, 0, 2);
			grid.Children.Add (achButton, 1, 2);
			grid.Children.Add (feedbackButton, 0, 3);
			grid.Children.Add (settButton, 1, 3);
			grid.Children.Add (externalLabel, 0, 4);


			Content = grid;
		}

		async Task UpdateThread () {
			while (true) {
				var loc = NorderioCoreLocation.Instance;

				// While no location instance exists, only the button changes; the trip labels keep
				// their previous text.
				if (loc == null) {
                     startStopButton.IsEnabled = false;
                    
				} else if (loc.InTrip) {
					startStopButton.IsEnabled = true;
					startStopButton.Text = "STOP";
					startStopButton.BackgroundColor = Color.Red;
					// TripOdo is divided by 1000 and rounded to two places; for 1500 this gives
					// 1.5, shown as "1.5 KM", since ToString drops trailing zeros.
					tripOdo.Text = Math.Round ((loc.TripOdo / 1000.0), 2).ToString () + " KM";
					// Subtracting from DateTime.UtcNow assumes startedAt holds a UTC time.
					TimeSpan runDur = (DateTime.UtcNow - loc.startedAt);
					// The hh format shows only the hours component, so a 25-hour trip reads
					// 01:00:00.
					tripDuration.Text = runDur.ToString(@"hh\:mm\:ss");
				} else {
					startStopButton.Text = "START";
					startStopButton.BackgroundColor = Color.Green;
					startStopButton.IsEnabled = true;
					tripOdo.Text = "0.00 KM";
					tripDuration.Text = "00:00:00";
				}

				if (loc != null) {
					// Shows the last accelerometer reading whenever an instance exists, in or out
					// of a trip.
					externalLabel.Text = $"{loc.lastAccel.Timestamp} {loc.lastAccel.IsOrientated} {loc.lastAccel.AccelX}";
				}

				// The loop never exits; this one-second delay sets the refresh rate.
				await Task.Delay(1000);
			}
		}

		public void Selected (string item) {
		}
		void StartStopClicked(object sender, EventArgs e){
			var loc = NorderioCoreLocation.Instance;
			// Requires NorderioCoreLocation.Instance to be non-null; the update loop disables the
			// button while it is null.
			if (!loc.InTrip) {
				loc.StartTrip ();
			} else {
				loc.ManualStopTrip ();
			}
			// Disabled to block double taps; the next poll of the update loop re-enables it.
			startStopButton.IsEnabled = false;
		}

		private void DoTripList (object sender, EventArgs e) {
			// Pushes onto the navigation stack, so this page must be hosted in a NavigationPage.
			Navigation.PushAsync(new TripListPage());
		}
		void DoSettings(object sender, EventArgs e){
			Navigation.PushAsync (new SettingsPage ());
		}


	}
}
