using Android.App;
using Android.Content;
using Firebase.Iid;
using LorroLio.Helpers;
using Serilog;

namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// Gets the push token for the app's sender id and stores it, so the uploads send it.
    /// </summary>
    [Service(Exported = false)]
    public class RegistrationIntentService : IntentService
    {
        public RegistrationIntentService() : base("RegistrationIntentService")
        {
        }

        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                Settings.PushDeviceToken = FirebaseInstanceId.Instance.GetToken(AppStartup.FcmIdentifier, "FCM");
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "RegistrationIntentService");
            }
        }
    }
}
