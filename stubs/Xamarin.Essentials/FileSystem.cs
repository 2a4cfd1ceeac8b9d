// Stand-in for Xamarin.Essentials' FileSystem: the app's data folder is the phone stand-in's
// data folder (PHONE_HOME, else ~/.ixlaZo-phone).
using System;
using System.IO;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        /// <summary>
        /// Read on every access, so a test can point it at a temp folder; the folder is created.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("PHONE_HOME");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixlaZo-phone");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
