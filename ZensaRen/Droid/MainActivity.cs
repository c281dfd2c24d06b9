using Android.App;
using Android.Content;
using Android.OS;
using LorroLio.UI;
using Mindscape.Raygun4Net;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZensaRen.Droid.Services;

namespace ZensaRen.Droid
{
    [Activity(Label = AppName, MainLauncher = true)]
    public class MainActivity : FormsApplicationActivity
    {
        private const string AppName = "Norderio Drive";
        // The release build's own Raygun key and Firebase sender id.
        private const string RaygunApiKey = "";
        private const string FirebaseSenderId = "";

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Forms.Init(this, bundle);
            RaygunClient.Initialize(RaygunApiKey);

            // LocationService registers itself as the core's location manager when it is created, and the
            // pages and AppStartup build the core, so it is bound (created) before they run; AppStartup starts it.
            BindService(new Intent(this, typeof(LocationService)), new LocationServiceConnection(null), Bind.AutoCreate);
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadApplication(new App());
                var startup = new AppStartup();
                startup.SetCulture();
                startup.MainActivityOnCreate(this, this, "", FirebaseSenderId, AppName, Android.Resource.Drawable.SymDefAppIcon, null, null);
            });
        }
    }
}
