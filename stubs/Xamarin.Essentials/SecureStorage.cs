// Stand-in for Xamarin.Essentials' SecureStorage: the phone's key store is a JSON file in the
// data folder (securestorage.json), read and written on every call.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static readonly object sync = new object();

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "securestorage.json");

        static Dictionary<string, string> Load()
            => File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();

        static void Save(Dictionary<string, string> values) => File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));

        /// <summary>
        /// The stored value, or null when the key was never set.
        /// </summary>
        public static Task<string> GetAsync(string key)
        {
            lock (sync)
                return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            lock (sync)
            {
                var values = Load();
                values[key] = value;
                Save(values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (sync)
            {
                var values = Load();
                if (!values.Remove(key))
                    return false;
                Save(values);
                return true;
            }
        }
    }
}
