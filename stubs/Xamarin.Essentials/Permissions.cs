// Stand-in for Xamarin.Essentials' Permissions: the phone stand-in has granted every permission.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Denied,
        Granted
    }


    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() => Task.FromResult(PermissionStatus.Granted);

        public class LocationWhenInUse
        {
        }
    }
}
