/*
 * Reads the current CultureInfo and sets a new locale from one.
 */
using System.Globalization;

namespace LorroLio.Services
{
    public interface ILocalize
    {

		CultureInfo GetCurrentCultureInfo ();

		void SetLocale(CultureInfo ci);

    }
}
