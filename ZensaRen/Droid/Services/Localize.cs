/*
 * Gets and sets the culture for the shared code. SetLocale changes only the calling thread's
 * formatting and UI culture, and the getter returns the current UI culture.
 */
using System.Globalization;
using System.Threading;
using LorroLio.Services;
using Xamarin.Forms;
using ZensaRen.Droid.Services;

[assembly: Dependency(typeof(Localize))]
namespace ZensaRen.Droid.Services
{
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            return CultureInfo.CurrentUICulture;
        }

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
