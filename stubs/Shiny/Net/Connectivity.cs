// Stand-in for Shiny's connectivity (Shiny.Net.IConnectivity): answers from the phone's
// Xamarin.Essentials.Connectivity.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;

namespace Shiny.Net
{
    public interface IConnectivity
    {
        NetworkAccess Access { get; }
        IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }


    class PhoneConnectivity : IConnectivity
    {
        public NetworkAccess Access => Connectivity.NetworkAccess;
        public IEnumerable<ConnectionProfile> ConnectionProfiles => Connectivity.ConnectionProfiles;
    }


    public static class ConnectivityExtensions
    {
        /// <summary>
        /// Internet over Wi-Fi or Ethernet (not a metered, cellular link).
        /// </summary>
        public static bool IsDirectConnect(this IConnectivity connectivity)
            => connectivity.Access == NetworkAccess.Internet
            && connectivity.ConnectionProfiles.Any(x => x == ConnectionProfile.WiFi || x == ConnectionProfile.Ethernet);
    }
}
