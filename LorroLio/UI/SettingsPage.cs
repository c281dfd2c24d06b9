/*
 * Builds the settings screen as a table of cells and switches, each bound to a property of the
 * static Settings class, with a Logout button and a version label below it. Each switch starts
 * from its stored value, and its Toggled handler writes the new value straight back, so there is
 * no separate save step. The two device cells open a pairing or a removal flow, depending on
 * whether a device name is stored. OnAppearing rereads those names, so the cells are current when
 * those flows return. The static Logout asks for confirmation, then signs out, wipes local
 * tracking data and replaces the app's main page.
 */
using System;
using LorroLio.Helpers;
using LorroLio.Services;
using Xamarin.Forms;
using LorroLio.UI.Components;
using TrackingDatabase = LorroLio.Services.TrackingDatabase;

namespace LorroLio.UI
{
    class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            Title = "Settings";

            var userView = new SettingsUserView(Settings.AuthUsername)
            {
                VerticalOptions = LayoutOptions.Start
            };

            // Shows the app version and the auth client id on two lines; it is the last child of
            // the page's stack, under the Logout button.
            var version = new Label
            {
                Text = "Version: " + Settings.AppVersion + "\r\n" + Settings.AuthClientId,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                VerticalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Gray
            };


            // diagnostics cell
            var sendDiagnosticsCell = new TextCell() { Text = "Send Diagnostics" };
            // The logging service is resolved on each tap, not held by the page. The alert appears
            // once UploadLogs returns, and its text is the same whatever the upload did.
            sendDiagnosticsCell.Tapped += (sender, e) =>
            {
                var loggerService = DependencyService.Get<ILoggingService>();
                loggerService.UploadLogs();
                DisplayAlert("Diagnsotics Sent", "Diagnostics info sent.", "OK");
            };

            var debugInfoCell = new TextCell() { Text = "Debug Info" };
            debugInfoCell.Tapped += (sender, e) =>
            {
                // PushAsync needs this page to sit inside a NavigationPage; the Logout flow below
                // builds the app's main page that way.
                Navigation.PushAsync(new DebugPage());
            };

            // dongle info cell
            externDeviceCell = new KeyValueCell("External Device", Settings.PairedExternalDeviceName);
            // Null and empty both count as no device, which opens the pairing flow; any stored
            // name opens the removal flow instead. The cell's value is set here and again in
            // OnAppearing after either flow returns.
            externDeviceCell.Tapped += (sender, e) =>
            {
                if (string.IsNullOrEmpty(Settings.PairedExternalDeviceName))
                {
                    Navigation.PushAsync(new ExternalDeviceSelectPageStep1());
                }
                else
                {
                    Navigation.PushAsync(new ExternalDeviceRemovePageStep1());
                }
            };

            externObdDeviceCell = new KeyValueCell("Obd Device", Settings.PairedExternalObdDeviceName);
            // Kept under its own setting, so the OBD device is paired and removed separately from
            // the external device above.
            externObdDeviceCell.Tapped += (sender, e) =>
            {
                if (string.IsNullOrEmpty(Settings.PairedExternalObdDeviceName))
                {
                    Navigation.PushAsync(new ExternalObdDeviceSelectPageStep1());
                }
                else
                {
                    Navigation.PushAsync(new ExternalObdDeviceRemovePageStep1());
                }
            };

            // Every switch in this constructor follows the same pattern: the initial On comes from
            // Settings, and Toggled copies On back. Nothing else reads the switches later.
            var switchImperialSpeedUnits = new SettingsSwitchView()
            {
                Text = "Use Imperial Units (MPH)",
                On = Settings.UseImperialSpeedUnit
            };
            switchImperialSpeedUnits.Toggled += (sender, e) =>
            {
                Settings.UseImperialSpeedUnit = switchImperialSpeedUnits.On;
            };

            var switchDebugNotifications = new SettingsSwitchView()
            {
                Text = "Show Debug Notifications",
                On = Settings.DebugNotifications
            };
            switchDebugNotifications.Toggled += (sender, e) =>
            {
                Settings.DebugNotifications = switchDebugNotifications.On;
            };

            var switchScoreNotifications = new SettingsSwitchView()
            {
                Text = "Show TripScore Notifications",
                On = Settings.ScoreNotifications
            };
            switchScoreNotifications.Toggled += (sender, e) =>
            {
                Settings.ScoreNotifications = switchScoreNotifications.On;
            };

            var switchStartStopNotifications = new SettingsSwitchView()
            {
                Text = "Show Start/Stop Notifications",
                On = Settings.StartStopNotifications
            };
            switchStartStopNotifications.Toggled += (sender, e) =>
            {
                Settings.StartStopNotifications = switchStartStopNotifications.On;
            };

            var switchWiFi = new SettingsSwitchView()
            {
                Text = "Wifi upload only",
                On = Settings.WiFiOnlyUpload
            };
            switchWiFi.Toggled += (sender, e) =>
            {
                Settings.WiFiOnlyUpload = switchWiFi.On;
            };

            var switchGeofence = new SettingsSwitchView()
            {
                Text = "Use Geofencing",
                On = Settings.EnableGeofence
            };
            switchGeofence.Toggled += (sender, e) =>
            {
                Settings.EnableGeofence = switchGeofence.On;
            };

            var switchAutoStart = new SettingsSwitchView()
            {
                Text = "Autostart",
                On = Settings.AutoStartTracking
            };
            switchAutoStart.Toggled += (sender, e) =>
            {
                Settings.AutoStartTracking = switchAutoStart.On;
            };


            #region DEVELOPER SETTINGS
            var switchEnableGenericBleScan = new SettingsSwitchView()
            {
                Text = "Use Generic Beacons",
                On = Settings.EnableGenericiBeaconScan
            };
            // Besides storing the flag, this asks the geofence service to reconfigure beacons
            // right away. The setting is written before ReConfigureBeacons is called, so keep that
            // order if the service reads the flag.
            switchEnableGenericBleScan.Toggled += (sender, e) =>
            {
                Settings.EnableGenericiBeaconScan = switchEnableGenericBleScan.On;
                var geofenceService = DependencyService.Get<IGeofenceService>();
                geofenceService.ReConfigureBeacons();
            };

            var switchRealTimeTracking = new SettingsSwitchView()
            {
                Text = "Realtime Tracking",
                On = Settings.RealTimeTracking
            };
            switchRealTimeTracking.Toggled += (sender, e) =>
            {
                Settings.RealTimeTracking = switchRealTimeTracking.On;
            };


            var switchEnableBleScan = new SettingsSwitchView()
            {
                Text = "Use Norderio Beacons",
                On = Settings.EnableiBeaconScan
            };
            // Same write-then-reconfigure order as the generic beacon switch above.
            switchEnableBleScan.Toggled += (sender, e) =>
            {
                Settings.EnableiBeaconScan = switchEnableBleScan.On;
                var geofenceService = DependencyService.Get<IGeofenceService>();
                geofenceService.ReConfigureBeacons();
            };

            // This switch and the two developer switches after it only store their flags; nothing
            // here acts on the change right away.
            var switchRequireBeaconForGpsStart = new SettingsSwitchView()
            {
                Text = "Require Beacon for start",
                On = Settings.RequireBeaconForGpsStart
            };
            switchRequireBeaconForGpsStart.Toggled += (sender, e) =>
            {
                Settings.RequireBeaconForGpsStart = switchRequireBeaconForGpsStart.On;
            };

            var switchForceStartOnBeacon = new SettingsSwitchView()
            {
                Text = "Force Start On Beacon",
                On = Settings.ForceStartOnBeacon
            };
            switchForceStartOnBeacon.Toggled += (sender, e) =>
            {
                Settings.ForceStartOnBeacon = switchForceStartOnBeacon.On;
            };

            var switchRequireVehicleActivityForGpsStart = new SettingsSwitchView()
            {
                Text = "Require VehicleActivity for start",
                On = Settings.RequireVehicleActivityForGpsStart
            };
            switchRequireVehicleActivityForGpsStart.Toggled += (sender, e) =>
            {
                Settings.RequireVehicleActivityForGpsStart = switchRequireVehicleActivityForGpsStart.On;
            };

            #endregion
      
            // Only the cells listed here appear on the page. The developer switches built above
            // are created in every case but are shown only through the conditional section below.
            // FillAndExpand lets the table take the height the button and label leave.
            var root = new TableView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Root = new TableRoot
                {
                    new TableSection("Dongle")
                    {
                        externDeviceCell,
                        externObdDeviceCell
                    },
                    
                    new TableSection("Notifications")
                    {
                        switchStartStopNotifications
                        ,switchScoreNotifications
                        ,switchDebugNotifications
                    },

                    new TableSection("General")
                    {
                        switchWiFi,
                        switchImperialSpeedUnits,
                        switchAutoStart,
                        switchGeofence,
                        sendDiagnosticsCell
                    },
                },
                BackgroundColor = Color.White
            };

            // The Developer section is added only when debug notifications were on at
            // construction; toggling that switch later does not add or remove the section until
            // the page is rebuilt.
            if (Settings.DebugNotifications)
            {

                // Appended after General, so Developer is always the last section when present.
                root.Root.Add(new TableSection("Developer")
                {
                    switchEnableGenericBleScan,
                    switchEnableBleScan,
                    switchRequireBeaconForGpsStart,
                    switchForceStartOnBeacon,
                    switchRequireVehicleActivityForGpsStart,
                    switchRealTimeTracking,
                    debugInfoCell
                });
            }


            // VerticalOptions End keeps the button with the version label at the bottom of the
            // stack, under the expanding table.
            var logout = new Button
            {
                Text = "Logout",
                Style = AppStyle.PrimaryButton,
                VerticalOptions = LayoutOptions.End
            };

            // The same logout is on the menu page.
            logout.Clicked += (sender, e) => Logout(this);



            // Device.OnPlatform takes its arguments in the order iOS, Android, Windows Phone, so
            // the top padding is 20 on iOS and 0 elsewhere. Left and right are 10, bottom is 5.
            Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5);
            Content = new StackLayout
            {
                Children =
                {
                    root,
                    logout,
                    version
                }
            };
        }

        /// <summary>
        /// Asks on the given page, then signs out, removes all local data and shows the activation
        /// page. Async so it can await the confirmation dialog before doing anything.
        /// </summary>
        internal static async void Logout(Page page)
        {
            // DisplayAlert returns true only for "Yes"; "No" returns false and leaves everything
            // unchanged.
            var answer = await page.DisplayAlert("Logout", "Do you want to logout of the the App?", "Yes", "No");

            if (answer)
            {
                // The order is sign out, then clear local data, then swap the main page, so the
                // new screen only appears after both steps have run.
                var auth = DorvaTia.Instance;


                // logout
                auth.Logout();

                // remove all data

                var db = TrackingDatabase.Instance;
                // Runs only after the user confirms and the sign-out call returns.
                db.CleanUpAllData();

                // open up the login page.
                App.Current.MainPage = new NavigationPage(new NonAuthActivationCode());

            }
        }

        /// <summary>
        /// Rereads both paired device names each time the page shows, e.g. after a pairing page is
        /// popped, so the cells show the current value.
        /// </summary>
        protected override void OnAppearing()
        {
            externDeviceCell.UpdateValue(Settings.PairedExternalDeviceName);

            externObdDeviceCell.UpdateValue(Settings.PairedExternalObdDeviceName);
        }


        /// <summary>
        /// Kept as fields because OnAppearing updates them; every other view in the constructor is
        /// a local captured by its handler.
        /// </summary>
        KeyValueCell externDeviceCell;
        KeyValueCell externObdDeviceCell;

       
    }

}
