using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;

using Serilog;

using Shiny;
using Shiny.Extensions.Dialogs;

using Xamarin.Essentials;
using Xamarin.Forms;

using ixlaZo.Controls;
using ixlaZo.Helpers;
using ixlaZo.Infrastructure;
using ixlaZo.Resources;
using ixlaZo.Views;

namespace ixlaZo.ViewModels
{
    /// <summary>
    /// Settings tab: the stored recorder and patient, sign-in/out, recorder change, the info
    /// pages and research mode.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        const string InstructionsUrl = "https://vendor.example/instructions";

        readonly INavigation _navigation;
        readonly Dialogs _dialogs = (Dialogs)ShinyHost.Resolve<IDialogs>();

        public SettingsViewModel(INavigation navigation)
        {
            _navigation = navigation;
            Title = AppResources.Settings;
            // The shared instance, so the cells follow its change notifications.
            SecureAppSettings = DependencyService.Get<SecureAppSettings>() ?? new SecureAppSettings();

            ShowDeviceSelectionPageCommand = new Command(() => ShowFirstTab("DeviceSelectionPage"));
            SignInCommand = new Command(async () => await ExecuteSignInCommand());
            ShowDisclaimer = new Command(async () => await _navigation.PushAsync(new DisclaimerPage()));
            ShowAboutPageCommand = new Command(async () => await _navigation.PushAsync(new AboutPage()));
            OpenInstructionsCommand = new Command(async () => await Launcher.TryOpenAsync(InstructionsUrl));
            EnterResearchModeCommand = new Command(async () =>
            {
                if (!Settings.IsResearchModeOn && await ConfirmPasswordPopUp.ConfirmPassword(_navigation, true))
                    SetResearchMode(true);
            });
            ExitResearchModeCommand = new Command(async () =>
            {
                if (await ConfirmPasswordPopUp.ConfirmPassword(_navigation, false))
                    SetResearchMode(false);
            });
        }

        public SecureAppSettings SecureAppSettings { get; }

        public ICommand ShowDeviceSelectionPageCommand { get; }
        public ICommand SignInCommand { get; }
        public ICommand ShowDisclaimer { get; }
        public ICommand ShowAboutPageCommand { get; }
        public ICommand OpenInstructionsCommand { get; }
        public ICommand EnterResearchModeCommand { get; }
        public ICommand ExitResearchModeCommand { get; }

        public string CurrentBuild => string.Format(AppResources.CurrentBuild, AppInfo.VersionString, AppInfo.BuildString);

        public bool IsReserachModeOn => Settings.IsResearchModeOn;

        void SetResearchMode(bool on)
        {
            Settings.IsResearchModeOn = on;
            Log.Information("Research mode {0}", on ? "on" : "off");
            OnPropertyChanged(nameof(IsReserachModeOn));
        }

        /// <summary>
        /// Signed out: shows the sign-in form. Signed in: asks, then clears the session and shows
        /// the sign-in form.
        /// </summary>
        async Task ExecuteSignInCommand()
        {
            if (!string.IsNullOrEmpty(SecureAppSettings.patientID))
            {
                if (!await _dialogs.Confirm(AppResources.SignOutConfirm, null, AppResources.SignOut, AppResources.Cancel))
                    return;

                Log.Information("Signing out patient {0}", SecureAppSettings.patientID);
                await SecureAppSettings.SetPatientID(string.Empty);
                await SecureAppSettings.SetRegionCode(string.Empty);
                await SecureAppSettings.SetAuthID(string.Empty);
                await SecureAppSettings.SetAccessToken(string.Empty);
            }
            ShowFirstTab("LoginForm");
        }

        /// <summary>
        /// Has MainPage put the page in the first tab, then selects that tab.
        /// </summary>
        void ShowFirstTab(string page)
        {
            MessagingCenter.Send(new MessageSenderNavigationChange(), "ChangeRecordingPage", page);
            if (Application.Current?.MainPage is TabbedPage tabbedPage)
                tabbedPage.CurrentPage = tabbedPage.Children[0];
        }
    }

    /// <summary>
    /// Patient ID to the sign-in cell's title: Sign In when nobody is signed in, else Sign Out.
    /// </summary>
    public class PatientIDToSignInStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrEmpty(value as string) ? AppResources.SignIn : AppResources.SignOut;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
