/*
 * A three-step wizard pairs the phone with a Bluetooth OBD device, and a separate page unpairs it.
 * Step 1 shows instructions. Step 2 scans through the shared device manager and lists the named
 * devices it finds. Tapping one saves its name and id to settings, reports the event to the
 * backend and opens step 3, which confirms. Each step pushes the next page and then removes
 * itself, so Back never lands on an earlier step. The remove page reports the unpairing, clears
 * both settings and pops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using LorroLio.UI.Components;

namespace LorroLio.UI
{
	internal class ExternalObdDeviceSelectPageStep1 : ContentPage
	{
		Button acceptButton;

		public ExternalObdDeviceSelectPageStep1 ()
		{

            NavigationPage.SetHasNavigationBar(this, true);   
            Style = AppStyle.NavigationPageStyle;
            // Device.OnPlatform takes iOS, Android and WinPhone values, so only iOS gets 20 units
            // of top padding.
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0,0), 10, 5); //(Left,Top,Right,Bottom)


            var titleFrame = new Frame
			{
				Style = AppStyle.PageTitleLabelFrameStyle,
				Content = new Label
				{
					Text = "Pair with Obd Device",
					Style = AppStyle.PageTitleLabelStyle
				}
			};

			var welcomeFrame = new Frame
			{
				Style = AppStyle.PageTitleLabelFrameStyle,
				Content = new Label
				{
					Text = "To start pairing with a Obd Device make sure it is plugged in to the vehicle and the ignition is on, the device should be indicating it is ready to pair.\r\n\r\nPlease make sure that bluetooth is enabled on your phone.",
					Style = AppStyle.PageBodyTextLabelStyle
				}
			};            

			acceptButton = new Button
			{
                Text = "Start pairing",
                VerticalOptions = LayoutOptions.End,
				Style = AppStyle.PrimaryButton
			};
			acceptButton.Clicked += OnSubmitButtonClicked;

			var dataLayout = new StackLayout();                            
			dataLayout.Children.Add(titleFrame);
			dataLayout.Children.Add(welcomeFrame);
			dataLayout.Children.Add(acceptButton);
			Content = dataLayout;
		}

		void OnSubmitButtonClicked(object sender, EventArgs e)
		{
			// The top of the stack (this page) is captured before the push. Removing it afterwards
			// leaves step 2 directly above the page that opened the wizard.
			var lastPage = Navigation.NavigationStack.Last();
			Navigation.PushAsync(new ExternalObdDeviceSelectPageStep2());
			Navigation.RemovePage(lastPage);
		}
	}

    internal class ExternalObdDeviceSelectPageStep2 : ContentPage
    {
        
        Button searchAgain;
        ActivityIndicator ai;
        
        ListView listView;

        /// <summary>
        /// This is the list's ItemsSource, so every Add during a scan shows up as a new row at
        /// once.
        /// </summary>
        ObservableCollection<IDevice> devices;        
        NorderioExternalDeviceManager devMgr;

        public ExternalObdDeviceSelectPageStep2 ()
        {
            Style = AppStyle.NavigationPageStyle;

            devices = new ObservableCollection<IDevice>();

            listView = new ListView();
            listView.ItemsSource = devices;
            listView.ItemTemplate = new DataTemplate(typeof(ExternalDeviceListItemCell));

            listView.ItemSelected += (sender, e) => {                

                var device = (IDevice)e.SelectedItem;

                // The id is stored as a string. An empty name and id is what the remove page
                // writes to mean nothing is paired.
                LorroLio.Helpers.Settings.PairedExternalObdDeviceName = device.Name;
                LorroLio.Helpers.Settings.PairedExternalObdDeviceId = device.Id.ToString();
                
                var eventMessageParameters = new Dictionary<string, string>();
                eventMessageParameters.Add("ObdPaired", device.Name);
                // Step 3 sends a second event, "DonglePaired", for the same device, so one pairing
                // produces two backend events.
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.SetEventMessage, eventMessageParameters);
                
                // This uses the same push-then-remove pattern as step 1, so step 3 replaces this
                // page on the stack.
                var lastPage = Navigation.NavigationStack.Last();
                Navigation.PushAsync(new ExternalObdDeviceSelectPageStep3(device.Name));
                Navigation.RemovePage(lastPage);
            };

            NavigationPage.SetHasNavigationBar(this, true);   
            Style = AppStyle.NavigationPageStyle;
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0,0), 10, 5); //(Left,Top,Right,Bottom)


            var titleFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Select Obd Device",
                    Style = AppStyle.PageTitleLabelStyle
                }
            };

            var welcomeFrame = new Frame
            {
                Style = AppStyle.PageTitleLabelFrameStyle,
                Content = new Label
                {
                    Text = "Your phone is searching for OBD devices, these will appear below. Tap a device to complete pairing.",
                    Style = AppStyle.PageBodyTextLabelStyle
                }
            };           

            searchAgain = new Button
            {
                Text = "Search Again",
                Style = AppStyle.PrimaryButton
            };
            
            searchAgain.Clicked += (object sender, EventArgs e) =>
            {
                PerformScan();
            };

            ai = new ActivityIndicator();
            ai.IsRunning = true;
            ai.IsEnabled = true;
                             
            ai.BindingContext = this;

            // PerformScan touches searchAgain and ai, so both must be created before this call.
            PerformScan();

            var dataLayout = new StackLayout();
            dataLayout.Padding = new Thickness(10, 40, 10, 10); //(Left,Top,Right,Bottom)
            dataLayout.HorizontalOptions = LayoutOptions.Center;            
            dataLayout.Children.Add(titleFrame);
            dataLayout.Children.Add(welcomeFrame);
            dataLayout.Children.Add(ai);
            dataLayout.Children.Add(listView);           
            dataLayout.Children.Add(searchAgain);
            Content = dataLayout;

        }

        /// <summary>
        /// Disables Search Again, then starts discovery. After five seconds, a one-shot timer
        /// copies the named devices into the list and re-enables the button. Each press of Search
        /// Again starts another discovery and another timer.
        /// </summary>
        void PerformScan()
        {

            searchAgain.IsEnabled = false;
            ai.IsRunning = true;
            ai.IsEnabled = true;

            devMgr = NorderioExternalDeviceManager.Instance;
            devMgr.StartDiscoveringObdDevices();

			Device.StartTimer(TimeSpan.FromSeconds(5), () =>
			{
				// The loop works on a copy of the keys, so it is not walking the manager's live
				// collection.
				foreach (var idevice in devMgr.discoveredDevices.Keys.ToList())
				{
					// Devices that report no name are skipped and never listed.
					if (idevice.Name == null)
					{
						continue;
					}

					// Matching by Id makes repeated scans add only new devices. Entries from
					// earlier scans are never removed.
					var existingDevice = devices.Where(x => x.Id == idevice.Id).FirstOrDefault();

					if (existingDevice == null)
					{
						devices.Add(idevice);
					}
				}

				searchAgain.IsEnabled = true;
				ai.IsRunning = false;
				ai.IsEnabled = false;

				// Returning false stops the timer after this single run.
				return false;
			});



        }

    }

		internal class ExternalObdDeviceSelectPageStep3 : ContentPage
		{
		    Button acceptButton;

		    public ExternalObdDeviceSelectPageStep3 (string deviceName)
		    {
                NavigationPage.SetHasNavigationBar(this, false);
                Style = AppStyle.NavigationPageStyle;
                this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5); //(Left,Top,Right,Bottom)


                // The event goes out as soon as the page is built, before the user presses Finish.
                var eventMessageParameters = new Dictionary<string, string>();
                eventMessageParameters.Add("DonglePaired", deviceName);
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.SetEventMessage, eventMessageParameters);
                
                var titleFrame = new Frame
                {
                    Style = AppStyle.PageTitleLabelFrameStyle,
                    Content = new Label
                    {
                        Text = "Pairing complete",
                        Style = AppStyle.PageTitleLabelStyle
                    }
                };

                var welcomeFrame = new Frame
                {
                    Style = AppStyle.PageTitleLabelFrameStyle,
                    Content = new Label
                    {
                        Text = "Your phone is now paired with device " + deviceName + ".\r\n\r\nThe device will be used when recording future driving.",
                        Style = AppStyle.PageBodyTextLabelStyle
                    }
                };


                acceptButton = new Button
                {                
                    Text = "Finish",
                    VerticalOptions = LayoutOptions.End,
                    Style = AppStyle.PrimaryButton
                };
                acceptButton.Clicked += OnSubmitButtonClicked;

                var dataLayout = new StackLayout();                
                dataLayout.Children.Add(titleFrame);
                dataLayout.Children.Add(welcomeFrame);
                dataLayout.Children.Add(acceptButton);
                Content = dataLayout;
            }

		    void OnSubmitButtonClicked(object sender, EventArgs e)
		    {
		        // Steps 1 and 2 removed themselves, so removing this page returns to the page that
		        // opened the wizard.
		        var lastPage = Navigation.NavigationStack.Last();
		        
		        Navigation.RemovePage(lastPage);
		    }
		}

internal class ExternalObdDeviceRemovePageStep1 : ContentPage
	{

        public ExternalObdDeviceRemovePageStep1 ()
		{	
            Style = AppStyle.NavigationPageStyle;
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5); //(Left,Top,Right,Bottom)

            NavigationPage.SetHasNavigationBar(this, false);

            var titleFrame = new Frame
			{
				Style = AppStyle.PageTitleLabelFrameStyle,
				Content = new Label
				{					
					Text = "Un-pair Obd Device",
					Style = AppStyle.PageTitleLabelStyle
				}
			};				


			var welcomeFrame = new Frame
			{
				Style = AppStyle.PageBodyLabelFrameStyle,
				Content = new Label
				{
					Text = "Are you sure you want to unpair Obd device " + LorroLio.Helpers.Settings.PairedExternalObdDeviceName,
					Style = AppStyle.PageBodyTextLabelStyle
				}
			};   
             

			var acceptButton = new Button
			{			            
				Text = "Un-pair",
				Style = AppStyle.PrimaryButton
			};

            acceptButton.Clicked += (object sender, EventArgs e) =>
            {
                // The event is sent before the settings are cleared, because the message carries
                // the stored name.
                var eventMessageParameters = new Dictionary<string, string>();
                eventMessageParameters.Add("ObdUnPaired", LorroLio.Helpers.Settings.PairedExternalObdDeviceName);
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.SetEventMessage, eventMessageParameters);
                
                // Empty strings mark that no device is paired.
                LorroLio.Helpers.Settings.PairedExternalObdDeviceName = "";
				LorroLio.Helpers.Settings.PairedExternalObdDeviceId = "";
                                
                Navigation.PopAsync();

            };
            

            var cancelButton = new Button
            {
                Text = "Cancel",
                Style = AppStyle.SecondaryButton
            };

            cancelButton.Clicked += (object sender, EventArgs e) =>
            {
                Navigation.PopAsync();
            };
                        

            var dataLayout = new StackLayout();
            dataLayout.Children.Add(titleFrame);
            dataLayout.Children.Add(welcomeFrame);
            dataLayout.Children.Add(acceptButton);
            dataLayout.Children.Add(cancelButton);

            Content = dataLayout;

		}
		
	}
}
