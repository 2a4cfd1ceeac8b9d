// Stand-in for Xamarin.CommunityToolkit's localization helpers (Xamarin.CommunityToolkit.Helpers):
// the app's resource strings in the current culture, and the toolkit's own init.
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Xamarin.CommunityToolkit.Helpers
{
    public class LocalizationResourceManager : INotifyPropertyChanged
    {
        public static LocalizationResourceManager Current { get; } = new LocalizationResourceManager();

        ResourceManager resourceManager;
        CultureInfo currentCulture = CultureInfo.CurrentUICulture;

        public event PropertyChangedEventHandler PropertyChanged;

        public void Init(ResourceManager resource) => resourceManager = resource;

        public CultureInfo CurrentCulture
        {
            get => currentCulture;
            set
            {
                currentCulture = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
            }
        }

        /// <summary>
        /// The translated text for a resource key; a key the resources lack shows as the key.
        /// </summary>
        public string this[string key] => resourceManager?.GetString(key, currentCulture) ?? key;
    }


    public static class XCT
    {
        /// <summary>
        /// The toolkit's own init; nothing to set up here.
        /// </summary>
        public static void Init()
        {
        }
    }
}
