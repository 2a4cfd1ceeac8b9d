using ixlaZo.Resources;
using ixlaZo.Services;
using ixlaZo.Themes;
using ixlaZo.Views;
using ixlaZo.Views.Forms;
using Xamarin.Forms;
using System;
using System.Net.Http;
using Xamarin.Essentials;
using Shiny;
using System.Timers;
using System.Security.Cryptography;
using System.Linq;
using Shiny.Notifications;
using System.Threading.Tasks;
using ixlaZo.Models;
using System.Collections.ObjectModel;
using Xamarin.CommunityToolkit.Helpers;
using Shiny.Extensions.Dialogs;
using ixlaZo.Infrastructure;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Windows;
using Xamarin.Forms.PlatformConfiguration;
using System.Globalization;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using System.Web;
using XF.Material.Forms;

namespace ixlaZo
{
	public partial class App : Application
	{
        public const int PendingUploadNotificationId = 1;

        private readonly Shiny.Notifications.INotificationManager _notifications = ShinyHost.Resolve<Shiny.Notifications.INotificationManager>();

        private SecureAppSettings secureAppSettings
        {
            get
            {
                return DependencyService.Get<SecureAppSettings>() ?? new SecureAppSettings();
            }
        }
        private readonly Infrastructure.Dialogs _dialogs;

        public App()
        {
            try
            {
                LocalizationResourceManager.Current.PropertyChanged += (sender, e) =>
                {
                    AppResources.Culture = LocalizationResourceManager.Current.CurrentCulture;
                };
                LocalizationResourceManager.Current.Init(AppResources.ResourceManager);
                LocalizationResourceManager.Current.CurrentCulture = CultureInfo.CurrentCulture;
                Material.Init(this);
                InitializeComponent();

                DependencyService.Register<MockDataStore>();
                DependencyService.Register<SecureAppSettings>();
                DependencyService.Register<ixlaZo.Services.Recording>();
                MainPage = new MainPage();
                _dialogs = (Infrastructure.Dialogs)ShinyHost.Resolve<IDialogs>();
            }
            catch (Exception exc)
            {
            }
        }

        protected override async void OnStart()
        {
            RemoveNotification(_notifications);
            await HandlePendingUploadNotification(_notifications);
        }

        protected override async void OnSleep()
        {
            await HandlePendingUploadNotification(_notifications);
        }

        protected override async void OnAppLinkRequestReceived(Uri uri)
        {
            try
            {
                base.OnAppLinkRequestReceived(uri);
                var queryString = HttpUtility.ParseQueryString(uri.Query);
                var patientId = queryString.Get("patientId");
                var regioncode = queryString.Get("region");

                if (!string.IsNullOrEmpty(patientId) && !string.IsNullOrEmpty(regioncode))
                {
                    if (string.IsNullOrEmpty(secureAppSettings.patientID))
                    {
                        if (MainPage is TabbedPage)
                        {
                            //jump into login form with region and patientId
                            TabbedPage tabbedPage = MainPage as TabbedPage;

                            if (tabbedPage != null)
                            {
                                tabbedPage.CurrentPage = tabbedPage.Children[0];

                                (((tabbedPage.CurrentPage as NavigationPage).CurrentPage as LoginForm)).SetSelectedCountryBasedOnRegioncode(patientId, regioncode);
                            }

                        }
                    }
                    else
                    {
                        if (secureAppSettings.patientID.Equals(patientId))
                        {
                            await _dialogs.Alert(AppResources.AlreadyLogingWithUser + patientId);
                            return;
                        }

                        await _dialogs.Alert(AppResources.LogoutFromCurrentUser + patientId);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
            }
        }

        public static async Task HandlePendingUploadNotification(Shiny.Notifications.INotificationManager _notifications)
        {
            try
            {
                if (PopupNavigation.Instance.PopupStack.Any())
                {
                    await PopupNavigation.Instance.PopAllAsync();
                }

                await _notifications.RequestAccess();

                var data = await DependencyService.Get<IDataStore<ixlaZo.Models.Item>>().GetItemsAsync(true);
                var _items = new ObservableCollection<Item>(data.OrderByDescending(x => x.PhysicalStartDateEncoded));

                var hasNewChannel = await _notifications.GetChannel("PendingSync") == null;

                if (hasNewChannel)
                {
                    var channel = new Channel
                    {
                        Importance = ChannelImportance.Critical,
                        Identifier = "PendingSync"
                    };

                    _notifications.AddChannel(channel);
                }

                var hasPendingUploads = _items.Any(x => x.UploadPending || x.UploadStatus == "Pending");

                if (hasPendingUploads)
                {
                    await RemoveNotification(_notifications);

                    var notification = new Notification
                    {
                        Id = PendingUploadNotificationId,
                        Title = AppResources.LocalNotificationTitle_Upload,
                        Message = AppResources.LocalNotificationDescription_Upload,
                        Channel = "PendingSync",
                        BadgeCount = 1
                    };

                    await _notifications.Send(notification);

                }
                else
                    await RemoveNotification(_notifications);
            }
            catch (Exception exc)
            {
            }
        }

        public static async Task RemoveNotification(Shiny.Notifications.INotificationManager _notifications)
        {
            await _notifications.Cancel(PendingUploadNotificationId);
        }

        protected override async void OnResume()
        {
            await HandlePendingUploadNotification(_notifications);
        }
    }


}
