using System;
using System.IO;
using LorroLio.Services;
using SQLite;
using Xamarin.Forms;
using ZensaRen.Droid.Services;

[assembly: Dependency(typeof(SQLite_Android))]
namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// The trip database in the app's data folder. Dates are stored as ticks, which the queries compare with.
    /// </summary>
    public class SQLite_Android : ISQLite
    {
        public SQLiteConnection GetConnection()
        {
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            return new SQLiteConnection(Path.Combine(documentsPath, "Norderio.db3"), storeDateTimeAsTicks: true);
        }
    }
}
