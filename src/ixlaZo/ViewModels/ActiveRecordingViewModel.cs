/*
 * Drives the recording screen. A start/stop command runs platform-specific confirmations and
 * Bluetooth and battery checks before starting the shared Services.Recording; on stop, it switches
 * the tab host to its second tab. A second command re-runs stored upload transfers, and banner
 * properties report Bluetooth and pending-upload problems. MessagingCenter messages from
 * SITransferJob and BleClientDelegate, and the Recording's PropertyChanged event, update those
 * banners on the main thread. The converters below turn recording state, SpO2, pulse and battery
 * values into text, glyphs and colors. The status-text converter reads and writes the static
 * _showWelcome and _showSearching flags, so the order in which states are converted decides what
 * text appears.
 */
using System;
using System.Linq;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Essentials;

using Shiny;
using ixlaZo.Services;
using Plugin.Settings;
using Rg.Plugins.Popup.Services;
using System.ComponentModel;
using ixlaZo.ShinySetup;
using Shiny.Infrastructure;
using System.Linq.Expressions;
using Shiny.Net.Http;
using Shiny.Jobs;
using ixlaZo.Infrastructure;
using Shiny.Extensions.Dialogs;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using ixlaZo.Models;
using Shiny.Net.Http.Infrastructure;
using Serilog;
using Shiny.Notifications;
using System.Globalization;

namespace ixlaZo.ViewModels
{
    public class ActiveRecordingViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept only for the stop path, which walks from the last page on this stack up to its
        /// NavigationPage and TabbedPage.
        /// </summary>
        private INavigation _navigation;
        private bool showSnackBar = false;
        private int snackBarHeight;
        private bool showPendingUploadSnackBar = false;
        private int pendingUploadSnackBarHeight;
        /// <summary>
        /// Static and shared with RecordingStateToStatusTextConverter. It starts true and is
        /// cleared the first time ConnectingToDevice is converted, so Idle shows the welcome text
        /// only until the first recording attempt in this process.
        /// </summary>
        public static bool _showWelcome = true;
        /// <summary>
        /// Set true before each Start and cleared by the status converter once a state other than
        /// Idle, ConnectingToDevice or RecordingLeadOff is shown. While it is false,
        /// ConnectingToDevice reads as out of range instead of starting.
        /// </summary>
        public static bool _showSearching = true;
        /// <summary>
        /// These two getters call DependencyService on every access instead of caching the result;
        /// the PropertyChanged subscription in the constructor is attached to whichever Recording
        /// is returned at that moment.
        /// </summary>
        private SecureAppSettings SecureAppSettings { get => DependencyService.Get<SecureAppSettings>();  }
        public Services.Recording Recording { get => DependencyService.Get<Services.Recording>(); }
        public IRepository repository => Shiny.ShinyHost.Resolve<IRepository>();
        public IJobManager jobManager => Shiny.ShinyHost.Resolve<IJobManager>();
        /// <summary>
        /// Resolved once when the view model is built. The cast means the IDialogs registered with
        /// Shiny must be the concrete Dialogs type, or construction throws InvalidCastException.
        /// </summary>
        private readonly INotificationManager _notifications = Shiny.ShinyHost.Resolve<INotificationManager>();
        private readonly Dialogs _dialogs = (Dialogs)Shiny.ShinyHost.Resolve<IDialogs>();
        public ICommand CmdRecordingControl { get; set; }
        public ICommand PendingUploadBannerCommand { get; set; }

        /// <summary>
        /// Both messages start empty so that bound labels never receive null.
        /// </summary>
        private string snackBarMessage = string.Empty;
        private string pendingUploadSnackBarMessage = string.Empty;

        public ActiveRecordingViewModel(INavigation navigation)
        {
            _navigation = navigation;

            CmdRecordingControl = new Command(
                async () =>
                {
                    // Any exception in the start or stop flow is logged and its message is shown
                    // in an alert, so nothing escapes the async lambda.
                    try
                    {
                        // Only Idle counts as a start request. Every other state, including
                        // ConnectingToDevice and RecordingLeadOff, makes the button act as a stop.
                        if (Recording.RecordingState == Services.Recording.eRecordingState.Idle)
                        {
                            // Each platform shows its own recommendation text, and pressing Cancel
                            // returns without starting.
                            if (Device.RuntimePlatform == Device.iOS)
                            {
                                if (!await _dialogs.Confirm(Resources.AppResources.BeforeYouStartRecordingRecommendations_iOS, null, Resources.AppResources.Start, Resources.AppResources.Cancel)) return;
                            }
                            else if (Device.RuntimePlatform == Device.Android)
                            {
                                if (!await _dialogs.Confirm(Resources.AppResources.BeforeYouStartRecordingRecommendations_Android, null, Resources.AppResources.Start, Resources.AppResources.Cancel)) return;
                            }
                            else
                            {
                                // On platforms other than iOS and Android, the command does
                                // nothing.
                                return;
                            }

                            // The start is abandoned when RecordingDevice.EnableBluetooth(false)
                            // reports false.
                            if (!await RecordingDevice.EnableBluetooth(false)) return;

                            // Energy saver mode blocks the start entirely: the platform-specific
                            // alert is shown and the command returns.
                            if (Battery.EnergySaverStatus == EnergySaverStatus.On)
                            {
                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    await _dialogs.Alert(Resources.AppResources.BatterySaverModeOn_iOS);
                                }
                                else
                                {
                                    await _dialogs.Alert(Resources.AppResources.BatterySaverModeOn_Android);
                                }
                                return;
                            }

                            // A battery that is not charging only produces a warning, and the
                            // start continues after the alert. Charging, Full and other states
                            // pass silently.
                            if (Battery.State == BatteryState.NotCharging || Battery.State == BatteryState.Discharging)
                            {
                                await _dialogs.Alert(Resources.AppResources.KeepYourDeviceCharging);
                            }

                            // Reset before every Start so that ConnectingToDevice shows the
                            // starting text for this run instead of the out-of-range text left
                            // over from an earlier run.
                            _showSearching = true;
                            Recording.Start();
                        }
                        else
                        {
                            // Stopping in any non-Idle state needs an explicit Yes; No leaves the
                            // recording running.
                            bool confirmed = await _dialogs.Confirm(Resources.AppResources.AreYouSureStopRecording, null, Resources.AppResources.Yes, Resources.AppResources.No);
                            if (confirmed)
                            {
                                // Awaited so that the switch to the history tab happens only after
                                // Stop has finished.
                                await Recording.Stop();
                                // Navigate to History Tab
                                NavigationPage navPage = (_navigation.NavigationStack.Last().Parent as NavigationPage);
                                if (navPage != null)
                                {
                                    TabbedPage tab = (navPage.Parent as TabbedPage);
                                    if (tab != null)
                                    {
                                        // Index 1 selects the tab host's second child, which the
                                        // comment above names as History.
                                        tab.CurrentPage = tab.Children[1];
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Recording control failed.");
                        await _dialogs.Alert(ex.Message);
                    }
                });
            // Retries uploads after the user confirms the pending-upload banner.
            PendingUploadBannerCommand = new Command(
                async () =>
                {
                    try
                    {
                        bool answer = await _dialogs.Confirm(Resources.AppResources.RetryUploadDialogMessage, null, Resources.AppResources.OK, Resources.AppResources.Cancel);

                        if (answer)
                        {
                            // The stored transfers are re-run only when there is Internet access;
                            // otherwise a snackbar is shown with a duration argument of 3000.
                            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                            {
                                // Each stored HttpTransferStore with a non-null Id is passed by
                                // that Id to jobManager.Run. The calls are awaited one at a time,
                                // so the transfers are retried in sequence.
                                var transfers = await repository.GetList<HttpTransferStore>();
                                foreach (var transfer in transfers)
                                {
                                    if (transfer.Id != null)
                                    {
                                        await jobManager.Run(transfer.Id);
                                    }
                                }
                            }
                            else
                            {
                                await _dialogs.Snackbar(Resources.AppResources.CheckInternetConnection, 3000, null);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Upload retry failed.");
                        await _dialogs.Alert(ex.Message);
                    }

                });

            // Each "UpdateItem" from SITransferJob re-checks the pending-upload banner on the main
            // thread. ItemsViewModel handles the same message to update the history list.
            MessagingCenter.Subscribe<SITransferJob, Item>(
                this,
                "UpdateItem",
                async (obj, item) =>
                {
                    Device.BeginInvokeOnMainThread(
                        () => OnScreenAppear());
                });

            // Any Bluetooth state other than Available shows a 50-unit-high banner, and Available
            // hides it. During an active recording, the message changes to the active-recording
            // wording.
            MessagingCenter.Subscribe<BleClientDelegate, AccessState>(
                this,
                "BluetoothStatus",
                (obj, accessState) =>
                {
                    Device.BeginInvokeOnMainThread(
                        () =>
                        {
                            ShowSnackBar = accessState != AccessState.Available;
                            SnackBarHeight = ShowSnackBar ? 50 : 0;
                            if (ShowSnackBar)
                            {
                                SnackBarMessage = Resources.AppResources.PleaseEnableBluetooth;

                                if (Recording.RecordingState == Services.Recording.eRecordingState.Recording)
                                {
                                    SnackBarMessage = Resources.AppResources.EnableBluetooth_ActiveRecording;

                                    // Zero is the value the SpO2 and pulse converters below render
                                    // as placeholders, so the readings blank out while Bluetooth
                                    // is off.
                                    Recording.SpO2Indicator = 0;
                                    Recording.HRIndicator = 0;
                                }
                            }
                        });
                });
            Recording.PropertyChanged += Recording_PropertyChanged;
        }

        /// <summary>
        /// When RecordingState becomes Recording, the Bluetooth banner is cleared and hidden. Other
        /// state changes leave the banner as it is.
        /// </summary>
        private void Recording_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RecordingState")
            {
                if (Recording.RecordingState == Services.Recording.eRecordingState.Recording)
                {
                    SnackBarMessage = string.Empty;
                    ShowSnackBar = false;
                    // ShowSnackBar was just set to false, so the height here is always 0.
                    SnackBarHeight = ShowSnackBar ? 50 : 0;
                }

            }
        }

        /// <summary>
        /// Reloads all items from the data store and decides whether to show the pending-upload
        /// banner and notification. Because it is async void, callers such as the "UpdateItem"
        /// handler cannot await it or observe its exceptions.
        /// </summary>
        public async void OnScreenAppear()
        {
            ObservableCollection<Item> items;

            var dataStore = DependencyService.Get<IDataStore<Item>>();
            items = new ObservableCollection<Item>(await dataStore.GetItemsAsync(true));
            items = new ObservableCollection<Item>(items.OrderByDescending(x => x.PhysicalStartDateEncoded));

            // An item counts as pending when UploadPending is true or its UploadStatus is the
            // literal "Pending"; timed-out items are detected by comparing against the localized
            // UploadStatusTimedOut string.
            if (items.Any(x => x.UploadPending == true || x.UploadStatus == "Pending"))
            {
                PendingUploadSnackBarMessage = Resources.AppResources.PendingUploadBanner;
                ShowPendingUploadSnackBar = true;
                // The banner was just shown, so the height here is 35.
                PendingUploadSnackBarHeight = ShowPendingUploadSnackBar ? 35 : 0;

                if (items.Any(x => x.UploadStatus == Resources.AppResources.UploadStatusTimedOut))
                {
                    // The notification is raised only when some item is pending and some item has
                    // timed out. If no item is pending, the notification is removed instead.
                    App.HandlePendingUploadNotification(_notifications);
                }
            }
            else
            {
                PendingUploadSnackBarMessage = string.Empty;
                ShowPendingUploadSnackBar = false;
                // The banner was just hidden, so the height here is 0.
                PendingUploadSnackBarHeight = ShowPendingUploadSnackBar ? 30 : 0;
                App.RemoveNotification(_notifications);
            }
        }

        /// <summary>
        /// Every setter below stores the value and raises PropertyChanged unconditionally, even
        /// when the value is unchanged.
        /// </summary>
        public bool ShowSnackBar
        {
            get => showSnackBar;
            set
            {
                showSnackBar = value;
                NotifyPropertyChanged("ShowSnackBar");
            }
        }

        public int SnackBarHeight
        {
            get => snackBarHeight;
            set
            {
                snackBarHeight = value;
                NotifyPropertyChanged("SnackBarHeight");
            }
        }

        public string SnackBarMessage
        {
            get => snackBarMessage;
            set
            {
                snackBarMessage = value;
                NotifyPropertyChanged("SnackBarMessage");
            }
        }

        public bool ShowPendingUploadSnackBar
        {
            get => showPendingUploadSnackBar;
            set
            {
                showPendingUploadSnackBar = value;
                NotifyPropertyChanged("ShowPendingUploadSnackBar");
            }
        }

        public int PendingUploadSnackBarHeight
        {
            get => pendingUploadSnackBarHeight;
            set
            {
                pendingUploadSnackBarHeight = value;
                NotifyPropertyChanged("PendingUploadSnackBarHeight");
            }
        }
        public string PendingUploadSnackBarMessage
        {
            get => pendingUploadSnackBarMessage;
            set
            {
                pendingUploadSnackBarMessage = value;
                NotifyPropertyChanged("PendingUploadSnackBarMessage");
            }
        }
    }

    /// <summary>
    /// Picks the status text from the recording state and, as a side effect, updates the shared
    /// static flags. For example, after Start, ConnectingToDevice shows StartingRecording, and
    /// Recording shows RecordingInProgress and clears _showSearching. A later drop back to
    /// ConnectingToDevice then shows RecorderOffOrOurOfRange until the next start resets the flag.
    /// </summary>
    public class RecordingStateToStatusTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed eRecordingState, or the cast throws.
            switch ((Services.Recording.eRecordingState)value)
            {
                case Services.Recording.eRecordingState.Idle:
                    if (ActiveRecordingViewModel._showWelcome)
                    {
                        return Resources.AppResources.WelcomeToPelleLor;
                    }
                    else
                    {
                        return Resources.AppResources.RecordingStopped;
                    }
                case Services.Recording.eRecordingState.ConnectingToDevice:
                    // Once this runs, Idle shows RecordingStopped instead of the welcome text for
                    // the rest of the process, because the flag is static.
                    ActiveRecordingViewModel._showWelcome = false;

                    if (ActiveRecordingViewModel._showSearching)
                    {
                        return Resources.AppResources.StartingRecording;
                    }
                    else
                    {
                        return Resources.AppResources.RecorderOffOrOurOfRange;
                    }
                case Services.Recording.eRecordingState.RecordingLeadOff:
                    return Resources.AppResources.CheckSensor;
                // Covers Recording and any other state not listed above.
                default:
                    ActiveRecordingViewModel._showSearching = false;
                    return Resources.AppResources.RecordingInProgress;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Chooses the button glyph: play only for Idle, stop for every other state.
    /// </summary>
    public class RecordingStateToButtonTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((ixlaZo.Services.Recording.eRecordingState)value == ixlaZo.Services.Recording.eRecordingState.Idle)
            {
                return "\uF04B";   // FontAwesome Play Icon
            }

            return "\uF04D"; // FontAwesome Stop Icon
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Returns the automation description for the same button. These strings are hard-coded English
    /// and do not come from AppResources.
    /// </summary>
    public class RecordingStateToButtonAutomationTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((ixlaZo.Services.Recording.eRecordingState) value == ixlaZo.Services.Recording.eRecordingState.Idle)
            {
                return "Play Button. Click to start recording";
            }

            return "Stop Button. Click to stop recording";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Text color for the start/stop button, switching on the same Idle test as the glyph
    /// converter.
    /// </summary>
    public class RecordingStateToButtonTextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((ixlaZo.Services.Recording.eRecordingState)value == ixlaZo.Services.Recording.eRecordingState.Idle)
            {
                // Green when Idle (Play Button)
                return Color.FromHex("#00a100");
            }

            // else Red When Recording or Connecting (Stop Button)
            return Color.FromHex("#c50000");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Effect color for the button; it uses the same Idle split with its own pair of hex values.
    /// </summary>
    public class RecordingStateToButtonEffectColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((ixlaZo.Services.Recording.eRecordingState)value == ixlaZo.Services.Recording.eRecordingState.Idle)
            {
                // Green when Idle (Play Button)
                return Color.FromHex("#048302");
            }

            // else Red When Recording or Connecting (Stop Button)
            return Color.FromHex("#c50001");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SpO2PctToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed byte. Zero, or research mode, shows the "--%" placeholder;
            // otherwise 97 becomes "97%".
            if ((byte)value == 0 || Helpers.Settings.IsResearchModeOn)
            {
                return "--%";
            }

            return String.Format("{0}%", (byte)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class PulseBPMToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed ushort. Zero, or research mode, gives "--"; otherwise 72
            // becomes "72".
            if ((ushort)value == 0 || Helpers.Settings.IsResearchModeOn)
            {
                return "--";
            }

            return String.Format("{0}", (ushort)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BatteryPctToGaugeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values above 100 are clamped, then checked against strict thresholds: 91–100, 76–90,
            // 51–75, 26–50 and 0–25 each get their own glyph. For example, 75 fails "> 75" and
            // passes "> 50", so it gets the 2/4 glyph.
            byte batteryPct = (byte)value;
            if (batteryPct > 100)
            {
                batteryPct = 100;
            }

            if (batteryPct > 90)
            {
                return "\uF240";   // Full Battery
            }
            else if (batteryPct > 75)
            {
                return "\uF241";   // 3/4 Battery
            }
            else if (batteryPct > 50)
            {
                return "\uF242";   // 2/4 Battery
            }
            else if (batteryPct > 25)
            {
                return "\uF243";   // 1/4 Battery
            }

            // Reached for 25 and below.
            return "\uF244";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BatteryPctToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns color names as strings. 91 and above gives DarkGreen, 76–90 Green, 51–75
            // Yellow, and 50 or below Red; for example, 50 fails "> 50" and gets Red.
            byte batteryPct = (byte)value;
            if (batteryPct > 100)
            {
                batteryPct = 100;
            }

            if (batteryPct > 90)
            {
                return "DarkGreen";
            }
            else if (batteryPct > 75)
            {
                return "Green";
            }
            else if (batteryPct > 50)
            {
                return "Yellow";
            }

            return "Red";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
