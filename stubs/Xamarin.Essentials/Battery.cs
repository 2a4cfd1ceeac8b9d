// Stand-in for Xamarin.Essentials' Battery and Connectivity: the phone stand-in is on its charger,
// with energy saver off, and online over Wi-Fi.
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public enum BatteryState
    {
        Charging,
        Discharging,
        NotCharging
    }


    public enum EnergySaverStatus
    {
        On,
        Off
    }


    public static class Battery
    {
        public static BatteryState State => BatteryState.Charging;

        public static EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;
    }


    public enum NetworkAccess
    {
        Internet
    }


    public enum ConnectionProfile
    {
        WiFi,
        Ethernet
    }


    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };
    }
}
