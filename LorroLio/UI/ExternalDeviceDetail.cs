/*
 * Builds a read-only diagnostics page for the external device held by the
 * NorderioExternalDeviceManager instance, laid out as a three-column grid of labels with two
 * buttons on top. A repeating five-second timer started in the constructor copies the device's
 * connection flag and its latest raw and averaged accelerometer readings into the labels, so
 * values are only as fresh as the last tick. Until the first tick that finds data, every value
 * label shows "0". The UnPair button clears the stored pairing and beacon settings and reports the
 * change to the backend, while the page stays open.
 */
using System;
using System.Collections.Generic;
using LorroLio.Helpers;
using LorroLio.Services;
using Xamarin.Forms;

namespace LorroLio.UI
{
    class ExternalDeviceDetail : ContentPage
    {
        /// <summary>
        /// Average-reading labels, filled from LatestAverageData by the timer; averageTime shows
        /// that reading's RawTimestamp as-is rather than a formatted time.
        /// </summary>
        Label averageAccelX;
        Label averageAccelY;
        Label averageAccelZ;
        Label averageTime;


        /// <summary>
        /// Current-reading labels, filled from LatestSensorData by the timer; currentTime shows
        /// that sample's Timestamp.
        /// </summary>
        Label currentAccelX;
        Label currentAccelY;
        Label currentAccelZ;
        Label currentTime;


        private Label connected;
        private Label orientation;
        private NorderioExternalDeviceManager devMgr;

        public ExternalDeviceDetail()
        {
            Style = AppStyle.NavigationPageStyle;

            // Cached once here; the timer callback reads CurrentDeviceState through it on each
            // tick, so the page shows whatever state the manager holds at that moment.
            devMgr = NorderioExternalDeviceManager.Instance;

            NavigationPage.SetHasNavigationBar(this, true);

            averageAccelX = new Label { Text = "0" };
            averageAccelY = new Label { Text = "0" };
            averageAccelZ = new Label { Text = "0" };

            currentAccelX = new Label { Text = "0" };
            currentAccelY = new Label { Text = "0" };
            currentAccelZ = new Label { Text = "0" };

            currentTime = new Label { Text = "0" };
            averageTime = new Label { Text = "0" };
            var connected = new Label { Text = "0" };
            var orientation = new Label { Text = "0" };

            // Returning true makes Xamarin.Forms reschedule the callback, so it runs every 5
            // seconds with no stop condition here; the first update appears about 5 seconds after
            // the page is built.
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                connected.Text = devMgr.CurrentDeviceState.IsConnected.ToString();

                // Each block is skipped while the manager has no data of that kind, so the labels
                // keep their previous values (initially "0") instead of being cleared.
                if (devMgr.CurrentDeviceState.LatestSensorData != null)
                {
                    currentAccelX.Text = devMgr.CurrentDeviceState.LatestSensorData.AccelX.ToString();
                    currentAccelY.Text = devMgr.CurrentDeviceState.LatestSensorData.AccelY.ToString();
                    currentAccelZ.Text = devMgr.CurrentDeviceState.LatestSensorData.AccelZ.ToString();
                    currentTime.Text = devMgr.CurrentDeviceState.LatestSensorData.Timestamp.ToString();
                    orientation.Text = devMgr.CurrentDeviceState.LatestSensorData.IsOrientated.ToString();
                }

                if (devMgr.CurrentDeviceState.LatestAverageData != null)
                {
                    averageAccelX.Text = devMgr.CurrentDeviceState.LatestAverageData.AccelX.ToString();
                    averageAccelY.Text = devMgr.CurrentDeviceState.LatestAverageData.AccelY.ToString();
                    averageAccelZ.Text = devMgr.CurrentDeviceState.LatestAverageData.AccelZ.ToString();
                    averageTime.Text = devMgr.CurrentDeviceState.LatestAverageData.RawTimestamp.ToString();
                }

                return true;
            });

            // Rows 0–1 are 80 units tall and rows 2–5 are 40; the three star-sized columns share
            // the width equally.
            Grid g = new Grid
            {
                RowSpacing = 1,
                ColumnSpacing = 1
            };

            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button selectvehicle = new Button
            {
                Text = "Select Device"
            };

            selectvehicle.Clicked += (sender, e) =>
            {
            };
            
            //Select Device Button Header
            g.Children.Add(selectvehicle, 0, 0);
            // The Select Device button spans columns 0–1, leaving column 2 for UnPair.
            Grid.SetColumnSpan(selectvehicle, 2);

            Button UnPairButton = new Button
            {
                Text = "UnPair"
            };
  
            // As the remove page does: with no paired beacon, GPS start can no longer wait for one,
            // so beacon scanning and the requirement are switched off, and the backend is told.
            UnPairButton.Clicked += (sender, e) =>
            {
                // ReConfigureBeacons runs after these settings change, so any settings it reads
                // are already cleared.
                Settings.PairedExternalDeviceName = "";
                Settings.PairedExternalDeviceId = "";
                Settings.RequireBeaconForGpsStart = false;
                Settings.EnableiBeaconScan = false;
                DependencyService.Get<IGeofenceService>().ReConfigureBeacons();
                // The backend learns of the unpairing through a Hello message whose single key,
                // DongleUnPaired, carries an empty value.
                DorvaTia.SendUdpMessageToBackend(DorvaTia.UdpMessageType.Hello, new Dictionary<string, string> { { "DongleUnPaired", "" } });
                DisplayAlert("Trackwise Telematics", "Device un-paired", "OK");
            };

            //Un Pair
            g.Children.Add(UnPairButton, 2, 0);
            
            //Current Acceleration Header
            Label accelHeader = new Label { Text = "Current Accel" };
            // Row 1 holds the header across columns 0–1 with the latest sample's timestamp in
            // column 2; row 2 holds its X, Y and Z.
            g.Children.Add(accelHeader, 0, 1);
            Grid.SetColumnSpan(accelHeader, 2);
            g.Children.Add(currentTime, 2, 1);

            g.Children.Add(currentAccelX, 0, 2);
            g.Children.Add(currentAccelY, 1, 2);
            g.Children.Add(currentAccelZ, 2, 2);
            
            //Average Acceleration Header
            Label avgHeader = new Label { Text = "Average Accel" };
            // The header spans all three columns, so averageTime in column 2 shares that cell with
            // it.
            g.Children.Add(avgHeader, 0, 3);
            Grid.SetColumnSpan(avgHeader, 3);
            g.Children.Add(averageTime, 2, 3);

            // Row 4 holds the averaged X, Y and Z in columns 0–2.
            g.Children.Add(averageAccelX, 0, 4);
            g.Children.Add(averageAccelY, 1, 4);
            g.Children.Add(averageAccelZ, 2, 4);


            Label connectedLabel = new Label {Text = "Connected?"};
            g.Children.Add(connectedLabel, 0, 5);
            Grid.SetColumnSpan(connectedLabel, 4);
            g.Children.Add(connected, 2, 5);

            // Shows LatestSensorData.IsOrientated as True or False once sensor data has arrived.
            Label orientationLabel = new Label { Text = "Orientated?" };
            g.Children.Add(orientationLabel, 0, 6);
            Grid.SetColumnSpan(orientationLabel, 6);
            g.Children.Add(orientation, 2, 6);

            Content = g;
        }
    }
}
