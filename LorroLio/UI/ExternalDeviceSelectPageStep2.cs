/*
 * Second pairing step: scans for nearby BLE devices through the NorderioExternalDeviceManager
 * instance and lists the matching ones for the user to tap. Each scan starts discovery and
 * schedules a single check 5 seconds later that copies new matching devices from the manager's
 * discoveredDevices into an observable list bound to the ListView, then re-enables Search Again
 * and stops the spinner. Tapping a device stores it as the paired device, turns on iBeacon
 * scanning, has the geofence service reconfigure, and puts the completion page in this page's
 * place.
 */
using LorroLio.Helpers;
using LorroLio.Services;
using LorroLio.UI.Components;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace LorroLio.UI
{
    class ExternalDeviceSelectPageStep2 : ContentPage
    {
        private Button searchAgain;
        ActivityIndicator ai;
        readonly ListView listView;
        /// <summary>
        /// Bound as the ListView's ItemsSource, so each Add shows a new row; entries are only
        /// added, never removed, so results accumulate across searches.
        /// </summary>
        readonly ObservableCollection<IDevice> devices;
        private NorderioExternalDeviceManager devMgr;

        public ExternalDeviceSelectPageStep2()
        {

            Style = AppStyle.NavigationPageStyle;
            devices = new ObservableCollection<IDevice>();

            listView = new ListView
            {
                ItemsSource = devices,
                ItemTemplate = new DataTemplate(typeof(ExternalDeviceListItemCell)),
            };

            // The selection is stored in Settings before beacons are reconfigured;
            // ResetOrientation is set to true on each new pairing.
            listView.ItemSelected += (sender, e) => {
                var device = (IDevice)e.SelectedItem;
                Settings.ResetOrientation = true;
                Settings.PairedExternalDeviceName = device.Name;
                Settings.PairedExternalDeviceId = device.Id.ToString();

                Settings.EnableiBeaconScan = true;

                var geolocationService = DependencyService.Get<IGeofenceService>();
                geolocationService.ReConfigureBeacons();
                var thisPage = Navigation.NavigationStack.Last();
                Navigation.PushAsync(new ExternalDeviceSelectPageStep3(device.Name));
                Navigation.RemovePage(thisPage);
            };


            NavigationPage.SetHasNavigationBar(this, true);

            Style = AppStyle.NavigationPageStyle;

            Padding = new Thickness(10, Device.OnPlatform<int>(20, 0, 0), 10, 5);
            

            Frame labelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Select Beacon",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };
            Frame textLabelFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Your phone is searching for beacons, these will appear below.  When you see the beacon with the same number as printed on your device, tap it to complete pairing.",
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };

            searchAgain = new Button
            {
                Text = "Search Again",
                Style = AppStyle.PrimaryButton,
            };
            searchAgain.Clicked += (sender, e) =>
            {
                PerformScan();
            };

            ai = new ActivityIndicator();
            ai.IsRunning = true;
            ai.IsEnabled = true;
            ai.BindingContext = this;


            // Called here, after searchAgain and ai have been created, because PerformScan touches
            // both.
            PerformScan();

            StackLayout blueToothScanStackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(10, 40, 10, 10),
                Children =
                {
                    labelFrame, textLabelFrame, ai, listView, searchAgain
                }
            };

            Content = blueToothScanStackLayout;

            

        }


        /// <summary>
        /// Search Again stays disabled until the timed check re-enables it, so the button can start
        /// only one pending check at a time.
        /// </summary>
        private void PerformScan()
        {
            searchAgain.IsEnabled = false;
            ai.IsRunning = true;
            ai.IsEnabled = true;
            devMgr = NorderioExternalDeviceManager.Instance;
            
            devMgr.StartDiscoveringDevices();
            // One-shot: ListDiscoveredDevices returns false, so it runs once, 5 seconds after
            // discovery starts.
            Device.StartTimer(TimeSpan.FromSeconds(5), ListDiscoveredDevices);
        }


       

        private bool ListDiscoveredDevices()
        {
            // Keys are copied with ToList first, so the loop walks a snapshot of the manager's
            // dictionary.
            foreach (var d in devMgr.discoveredDevices.Keys.ToList())
            {
                // Only names containing "DfuTarg" or starting with "Norderio" are listed; unnamed
                // devices are skipped.
                if (d.Name != null && (d.Name.Contains("DfuTarg") || d.Name.StartsWith("Norderio")))
                {                  
                    // Matching is by Id, so a device found by several scans appears once; a second
                    // scan that finds the same Norderio device adds nothing.
                    var x = devices.Where(a => a.Id == d.Id).FirstOrDefault();

                    //If Device has not been added to list already, then add
                    if (x == null)
                    {                    
                        devices.Add(d);
                    }
                }
            }

            // Reached whether or not anything matched; an empty list at this point means no
            // matching device was found within the 5 seconds.
            searchAgain.IsEnabled = true;
            ai.IsRunning = false;
            ai.IsEnabled = false;
            return false;
        }
    }
}
