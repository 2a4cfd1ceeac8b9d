// Stand-in for Xam.Plugins.Settings (Plugin.Settings): app settings kept as a JSON file in the
// phone's data folder (<fileName or "settings">.json), read and written on every call.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Plugin.Settings.Abstractions;
using Xamarin.Essentials;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);

        bool AddOrUpdateValue(string key, bool value, string fileName = null);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }


    class FileSettings : ISettings
    {
        readonly object sync = new object();

        static string FilePath(string fileName) => Path.Combine(FileSystem.AppDataDirectory, (fileName ?? "settings") + ".json");

        static Dictionary<string, bool> Load(string path)
            => File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(path)) ?? new Dictionary<string, bool>()
                : new Dictionary<string, bool>();

        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null)
        {
            lock (sync)
                return Load(FilePath(fileName)).TryGetValue(key, out var value) ? value : defaultValue;
        }

        public bool AddOrUpdateValue(string key, bool value, string fileName = null)
        {
            lock (sync)
            {
                var path = FilePath(fileName);
                var values = Load(path);
                values[key] = value;
                File.WriteAllText(path, JsonConvert.SerializeObject(values));
                return true;
            }
        }
    }
}
