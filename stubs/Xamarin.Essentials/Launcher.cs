// Stand-in for Xamarin.Essentials' Launcher and Browser: a URL the app opens is handed to the phone
// stand-in through the Opened event (it prints it).
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        /// <summary>
        /// Phone hook: raised with every URL the app opens.
        /// </summary>
        public static event Action<string> Opened;

        public static Task<bool> TryOpenAsync(string uri)
        {
            Open(uri);
            return Task.FromResult(true);
        }

        internal static void Open(string uri) => Opened?.Invoke(uri);
    }


    public enum BrowserLaunchMode
    {
        SystemPreferred
    }


    public static class Browser
    {
        public static Task<bool> OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Launcher.Open(uri);
            return Task.FromResult(true);
        }
    }
}
