using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorroLio.UI
{
    /// <summary>
    /// A server call started from a button. The call blocks on the server, so it runs off the UI
    /// thread with the button disabled and the indicator running; back on the UI thread, success
    /// goes on and a failure shows its error in an alert.
    /// </summary>
    static class ServerCallButton
    {
        public static void Run(Page page, Button button, ActivityIndicator indicator, string title, Func<(bool Succeeded, string Error)> call, Action onSuccess)
        {
            button.IsEnabled = false;
            indicator.IsRunning = true;
            Task.Run(() =>
            {
                var result = call();
                Device.BeginInvokeOnMainThread(() =>
                {
                    button.IsEnabled = true;
                    indicator.IsRunning = false;
                    if (result.Succeeded)
                        onSuccess();
                    else
                        page.DisplayAlert(title, result.Error, "OK");
                });
            });
        }
    }
}
