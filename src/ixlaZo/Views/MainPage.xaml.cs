using System;
using System.ComponentModel;
using Xamarin.Forms;

using ixlaZo.Models;
using ixlaZo.Views;
using ixlaZo.Infrastructure;
using ixlaZo.Resources;
using ixlaZo.Views.Forms;

namespace ixlaZo.Views
{
    [DesignTimeVisible(false)]
    public partial class MainPage : TabbedPage
    {
        /// <summary>
        /// Resolved on every access, falling back to a fresh instance when no implementation is
        /// registered.
        /// </summary>
        public SecureAppSettings secureAppSettings => DependencyService.Get<SecureAppSettings>() ?? new SecureAppSettings();
        public static string id = "GJ";
        ContentPage activeContentPage;
        NavigationPage activeRecordingPage;
        FontImageSource fontImageSource;
        bool isSigningIn;
        bool isOnboarding;

        public MainPage()
        {
            InitializeComponent();

            // Check region code and select credentials
            if (secureAppSettings.regionCode != null) ServerSettings.SelectCredentialsByRegionCode(secureAppSettings.regionCode);            

            // if there is no patientID, wants to login, otherwise leave it up with and check whether device is set in DeviceSelectionPage
            if (String.IsNullOrEmpty(secureAppSettings.patientID))
            {
                activeContentPage = new LoginForm();
                activeRecordingPage = new NavigationPage(activeContentPage)
                {
                    Title = AppResources.SignIn
                };

                // Both flags false means the recording page is shown, and at most one of them is
                // ever true.
                isSigningIn = true;
                isOnboarding = false;
            }
            else if (String.IsNullOrEmpty(secureAppSettings.deviceID) || String.IsNullOrEmpty(secureAppSettings.deviceUUID))
            {
                activeContentPage = new DeviceSelectionPage();
                activeRecordingPage = new NavigationPage(activeContentPage)
                {
                    Title = AppResources.Dashboard
                };

                isSigningIn = false;
                isOnboarding = true;

            }
            else
            {
                // Reached only when patient ID, device ID and device UUID are all non-empty.
                activeContentPage = new ActiveRecordingPage();
                activeRecordingPage = new NavigationPage(activeContentPage)
                {
                    Title = AppResources.Dashboard
                };

                isSigningIn = false;
                isOnboarding = false;
            }

            // Common icon creator
            fontImageSource = new FontImageSource()
            {
                FontFamily = (OnPlatform<string>)Application.Current.Resources["FAS"],
                Glyph =  "\uF487",
            };

            activeRecordingPage.IconImageSource = fontImageSource;

            // Inserted at index 0 so this tab comes before the History and Settings tabs declared
            // in XAML.
            Children.Insert(0, activeRecordingPage);
            CurrentPage = Children[0];

            // Rebuilds the first tab only when the requested page differs from the one shown, as
            // tracked by isSigningIn and isOnboarding. A request for the current page, or any
            // other string, only reselects the first tab.
            MessagingCenter.Subscribe<MessageSenderNavigationChange, string>(this, "ChangeRecordingPage", (sender, arg) =>
            {
                // if signing in, don't select navigation page should be LoginForm and vice versa 
                if ((!isSigningIn && arg.ToString() == "LoginForm") || (!isOnboarding && arg.ToString() == "DeviceSelectionPage") || ((isSigningIn || isOnboarding) && arg.ToString() == "ActiveRecordingPage"))
                {
                    // Deattach navigation page
                    Children.Remove(activeRecordingPage);

                    // Abort discovery in DeviceSelectionPage
                    if (activeContentPage.GetType() == typeof(DeviceSelectionPage)) ((DeviceSelectionPage)activeContentPage).AbortSelection();

                    // The flags are set before the new page is built so they always match the page
                    // being attached.
                    if (arg.ToString() == "LoginForm")
                    {
                        isSigningIn = true;
                        isOnboarding = false;

                        // Attach new LoginForm and corresponding navigation page
                        activeContentPage = new LoginForm();
                        activeRecordingPage = new NavigationPage(activeContentPage)
                        {
                            Title = AppResources.SignIn
                        };
                    }
                    else if (arg.ToString() == "DeviceSelectionPage")
                    {
                        isSigningIn = false;
                        isOnboarding = true;

                        // Attach new DeviceSelectionPage and corresponding nevigation page
                        activeContentPage = new DeviceSelectionPage();
                        activeRecordingPage = new NavigationPage(activeContentPage)
                        {
                            Title = AppResources.Dashboard
                        };
                    }
                    else // ActiveRecordingPage
                    {
                        isSigningIn = false;
                        isOnboarding = false;

                        // Attach new ActiveRecordingPage and corresponding nevigation page
                        activeContentPage = new ActiveRecordingPage();
                        activeRecordingPage = new NavigationPage(activeContentPage)
                        {
                            Title = AppResources.Dashboard
                        };
                    }

                    // One icon source is shared by every rebuilt first tab.
                    activeRecordingPage.IconImageSource = fontImageSource;
                    // Index 0 again, so the new page takes the removed page's place ahead of
                    // History and Settings.
                    Children.Insert(0, activeRecordingPage);
                }

                // Select wants to sign in or the overview is selected once the login or device selection is completed
                CurrentPage = Children[0];
            });
        }
    }
}
