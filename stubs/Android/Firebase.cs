// Stand-in for Firebase on Android (Firebase.Iid): the app's push registration token for a sender id. There is
// no push service here, so the token is made on the phone, plainly marked as the stand-in's, and
// stays the same for this install (the instance id is kept in the app's data folder).
using System;
using System.IO;

namespace Firebase.Iid
{
    public sealed class FirebaseInstanceId : Java.Lang.Object
    {
        FirebaseInstanceId() { }

        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>This install's instance id.</summary>
        public string Id
        {
            get
            {
                var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".firebase-instance-id");
                lock (this)
                {
                    if (!File.Exists(file))
                        File.WriteAllText(file, Guid.NewGuid().ToString("N"));
                    return File.ReadAllText(file);
                }
            }
        }

        /// <summary>The token for messages from that sender; as on Android, not to be asked for on the main thread.</summary>
        public string GetToken(string authorizedEntity, string scope)
        {
            if (Android.Host.Phone.IsMainThread)
                throw new IOException("MAIN_THREAD");
            return "standin-token:" + Id + ":" + authorizedEntity + ":" + scope;
        }
    }
}
