// Stand-in for Xamarin.Essentials' AppInfo and DeviceInfo: the phone stand-in is an Android 13 phone
// running version 1.0.0 (build 1) of the app.
using System;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string VersionString => "1.0.0";

        public static string BuildString => "1";
    }


    public enum DevicePlatform
    {
        Android
    }


    public enum DeviceIdiom
    {
        Phone
    }


    public static class DeviceInfo
    {
        public static string Manufacturer => "Phone stand-in";

        public static string Model => "Headless";

        public static DeviceIdiom Idiom => DeviceIdiom.Phone;

        public static DevicePlatform Platform => DevicePlatform.Android;

        public static Version Version => new Version(13, 0);

        public static string VersionString => "13";
    }
}
