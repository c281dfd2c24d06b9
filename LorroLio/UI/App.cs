using Xamarin.Forms;

namespace LorroLio.UI
{
    /// <summary>
    /// The application: signed out it shows the activation page, signed in the menu with the home
    /// page. It is also the ILoginManager the sign-in pages call once the user is in.
    /// </summary>
    public class App : Application, ILoginManager
    {
        public App()
        {
            if (!DorvaTia.Instance.IsAuthenticated)
                MainPage = new NavigationPage(new NonAuthActivationCode());
            else
                ShowMainPage();
        }

        public void ShowMainPage()
        {
            var master = new MasterDetailPage();
            master.Master = new MenuPage(master);
            master.Detail = new NavigationPage(new EngineeringMainPage());
            MainPage = master;
        }

        // The pages refresh on these messages and subscribe with <object>, so they are sent as
        // object.
        protected override void OnSleep()
        {
            MessagingCenter.Send<object>(this, "GO_TO_SLEEP");
        }

        protected override void OnResume()
        {
            MessagingCenter.Send<object>(this, "WAKEY_WAKEY");
        }
    }
}
