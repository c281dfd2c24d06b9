/*
 * Starts a firmware update of the paired device as soon as the page is built, and shows a progress
 * bar above a scrolling, timestamped log. The controller's Progress and Completed events update
 * these controls on the main thread. On success the page pops itself; on failure the log keeps the
 * reason. The target is read from PairedExternalDeviceId, and an unset value becomes Guid.Empty.
 */
using System;

using Xamarin.Forms;
using Newtonsoft.Json;
using LorroLio.Helpers;

namespace LorroLio.UI
{
	class FirmwareUpdateMonitor : ContentPage
	{
        NordicDFU.DfuController UpdateController;
        NorderioExternalDeviceManager devMgr;
        Label logTextLabel;
        ProgressBar progressBar;
        /// <summary>
        /// Holds the last multiple of ten already logged, so each 10% step is written to the log
        /// only once.
        /// </summary>
        int lastPercent = 0;
        public FirmwareUpdateMonitor()
        {
            UpdateController = new NordicDFU.DfuController();
            UpdateController.Progress += ProgressHandler;
            UpdateController.Completed += CompletedHandler;

            Style = AppStyle.NavigationPageStyle;

            devMgr = NorderioExternalDeviceManager.Instance;

            logTextLabel = new Label()
            {
                Text = "",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };

            var scrollView = new ScrollView()
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Content = logTextLabel
            };

            progressBar = new ProgressBar()
            {
                Progress = 0
            };

            Guid peripheralIdentifier = Guid.Empty;            
            if (!String.IsNullOrEmpty(LorroLio.Helpers.Settings.PairedExternalDeviceId))
            {
                peripheralIdentifier = Guid.Parse(LorroLio.Helpers.Settings.PairedExternalDeviceId);
            }

            try
            {
                UpdateController.StartFirmwareUpdate(peripheralIdentifier);
            }
            catch (Exception)
            {
            }


            var dataLayout = new StackLayout();
            dataLayout.Children.Add(progressBar);
            dataLayout.Children.Add(scrollView);
            Content = dataLayout;

        }

        void CompletedHandler(object sender, NordicDFU.DfuCompletedEventArgs e)
        {
            // The stored firmware version is cleared whether the update succeeded or failed.
            LorroLio.Helpers.Settings.NorderioDongleFirmwareVersion = "";
            // UI changes are posted to the main thread, because the controls may only be changed
            // there.
            Device.BeginInvokeOnMainThread(() => {
                if (e.Success)
                {
                    Navigation.PopAsync();
                }
                else
                {
                    logTextLabel.Text += "\r\n" + System.DateTime.UtcNow + " " + e.Failure;
                    logTextLabel.Text += "\r\n" + System.DateTime.UtcNow + " " + "Upgrade Failed";
                }
            });
        }

        void ProgressHandler(object sender, NordicDFU.DfuProgressEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => {
                // Outside the transmit phase, each status change is appended as its own log line.
                if (e.Status != NordicDFU.DfuStatus.TransmitApplication)
                {
                    logTextLabel.Text += "\r\n" + System.DateTime.UtcNow + " " + e.Status;
                }
                else
                {
                    // A Total of 0 is skipped so there is no division by zero.
                    if (e.Total!=0)
                    {
                        // Example: Index 40 of Total 200 gives 20. That is a multiple of ten above
                        // lastPercent 10, so "20%" is logged and lastPercent becomes 20. Index 42
                        // gives 21, which is not logged.
                        var percentProgress = Math.Round((double)e.Index / e.Total * 100, 5);
                        if (Math.Round(percentProgress)%10==0 && Math.Round(percentProgress)> lastPercent)
                        {
                            lastPercent = (int)Math.Round(percentProgress);
                            logTextLabel.Text += "\r\n" + System.DateTime.UtcNow + " " + Math.Round(percentProgress) + "%";
                        }

                        // ProgressBar expects a value from 0 to 1, so the percentage is divided by
                        // 100.
                        progressBar.Progress = (percentProgress / 100);

                    }
                }
            });
        }       
	}
}
