/*
 * Saves and loads whole text files by name in the app's personal documents folder; each save
 * replaces the file and each load returns all of it. A single static lock serialises saves and
 * loads, so a load never sees another thread's save half-written. A missing file makes LoadText
 * throw.
 */
using System;
using System.IO;
using LorroLio.Helpers;

[assembly: Xamarin.Forms.Dependency(typeof(ZensaRen.Droid.Helpers.SaveAndLoad))]
namespace ZensaRen.Droid.Helpers
{
    public class SaveAndLoad : ISaveAndLoad
    {
        private static readonly object _lock = new object();

        public void SaveText(string filename, string text)
        {
            lock (_lock)
            {
                var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var filePath = Path.Combine(documentsPath, filename);
                File.WriteAllText(filePath, text);
            }
        }

        public string LoadText(string filename)
        {
            lock (_lock)
            {
                var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var filePath = Path.Combine(documentsPath, filename);
                return File.ReadAllText(filePath);
            }
        }
    }
}
