// Stands in for Plugin.Settings: typed key/value settings kept in a JSON file in the app's data folder.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        void AddOrUpdateValue<T>(string key, T value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly object gate = new object();
        static JsonFileSettings current;

        /// <summary>The store for the current app data folder; a new one (reading the file back) when that folder changed.</summary>
        public static ISettings Current
        {
            get
            {
                // Personal is $HOME/Documents on Unix, and empty until it exists: Create makes it.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "settings.json");
                lock (gate)
                {
                    if (current == null || current.FilePath != path)
                        current = new JsonFileSettings(path);
                    return current;
                }
            }
        }
    }

    class JsonFileSettings : ISettings
    {
        readonly JObject values;
        // Reads through a serializer so dates keep their kind (ToObject<T>() alone parses them as local times).
        readonly JsonSerializer serializer = JsonSerializer.CreateDefault();
        public string FilePath { get; }

        public JsonFileSettings(string path)
        {
            FilePath = path;
            values = new JObject();
            if (File.Exists(path))
            {
                // Dates stay text until read as DateTime, so their kind survives the round trip.
                using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
                values = JObject.Load(reader);
            }
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (values)
                return values.TryGetValue(key, out var token) ? token.ToObject<T>(serializer) : defaultValue;
        }

        /// <summary>Stores the value and writes the file; a null value removes the key, as on Android.</summary>
        public void AddOrUpdateValue<T>(string key, T value)
        {
            lock (values)
            {
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = JToken.FromObject(value);
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, values.ToString());
                File.Move(temp, FilePath, true);
            }
        }
    }
}
