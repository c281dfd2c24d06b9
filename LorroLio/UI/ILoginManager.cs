namespace LorroLio.UI
{
    /// <summary>
    /// Implemented by the App: the sign-in pages call it once the user is registered or logged in.
    /// </summary>
    public interface ILoginManager
    {
        void ShowMainPage();
    }
}
