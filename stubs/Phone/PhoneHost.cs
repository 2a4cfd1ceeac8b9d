// Stand-in for the phone itself (the app's missing platform head): starts the app the way a phone
// head does, sends lifecycle and appearing events, and runs the text screen's commands. The console
// (Program) and the tests both drive the app through this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Serilog;

using Shiny;
using Shiny.BluetoothLE;
using Shiny.Notifications;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

using Log = Serilog.Log;

using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using XF.Material.Forms.UI.Dialogs;

using ixlaZo.DependencyInterfaces;
using ixlaZo.Services;
using ixlaZo.ShinySetup;

namespace Phone
{
    public sealed partial class PhoneHost : IDisposable
    {
        public const string Help = "commands: tap N, type N text, pick N i, date N yyyy-mm-dd, tab N, back, link URL, sleep, resume, bt off|on, sensor off|on, quit; empty line: the screen again";

        // Time a command's awaits get to finish before the screen is shown.
        const int SettleMilliseconds = 200;

        static bool hooked;
        [ThreadStatic] static bool logging;

        readonly MainLoop loop;
        readonly PhonePlatform platform;
        readonly Action<string> output;
        readonly List<string> printed = new List<string>();
        List<Page> shownPages = new List<Page>();
        volatile bool commandRunning;
        bool disposed;

        PhoneHost(string dataFolder, Action<string> output)
        {
            DataFolder = dataFolder;
            this.output = output;
            loop = new MainLoop(Report);
            platform = new PhonePlatform(loop);
        }

        public string DataFolder { get; }

        public ixlaZo.App App { get; private set; }

        /// <summary>True between `sleep` and `resume`: the app is in the background.</summary>
        public bool Asleep { get; private set; }

        /// <summary>Every line the phone printed (screens, notifications, opened links).</summary>
        public IReadOnlyList<string> Printed
        {
            get
            {
                lock (printed)
                    return printed.ToArray();
            }
        }

        internal bool ServiceRunning { get; set; }

        internal string ServiceLine => ShinyHost.Resolve<IRecording>() is RecordingMgr recording ? $"{recording.Title}: {recording.Message}" : "recording";

        /// <summary>
        /// Starts the app on a phone whose data folder is dataFolder (PHONE_HOME). Output gets every
        /// printed line (null: only kept in Printed). Another phone may be started later in the
        /// same process once this one is disposed.
        /// </summary>
        public static PhoneHost Start(string dataFolder, Action<string> output = null)
        {
            Directory.CreateDirectory(dataFolder);
            Environment.SetEnvironmentVariable("PHONE_HOME", dataFolder);
            Log.CloseAndFlush();
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(dataFolder, "phone.log"))
                .CreateLogger();
            if (!hooked)
            {
                hooked = true;
                // The app swallows many exceptions; the log keeps a trace of each.
                AppDomain.CurrentDomain.FirstChanceException += (sender, e) =>
                {
                    if (logging)
                        return;
                    logging = true;
                    Log.Debug("First-chance {Type}: {Message}", e.Exception.GetType().FullName, e.Exception.Message);
                    logging = false;
                };
                TaskScheduler.UnobservedTaskException += (sender, e) => Log.Warning(e.Exception, "Unobserved task exception");
            }
            // A phone starts the app in a fresh process: an earlier App's DependencyService instances
            // (data store, settings, recording) are forgotten and its pages drop their MessagingCenter
            // subscriptions.
            ((System.Collections.IDictionary)typeof(DependencyService).GetField("DependencyImplementations", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            var phone = new PhoneHost(dataFolder, output);
            phone.Boot();
            return phone;
        }

        void Boot()
        {
            Log.Information("Phone starting, data folder {Folder}", DataFolder);
            Device.PlatformServices = platform;
            Device.SetIdiom(TargetIdiom.Phone);
            Ticker.SetDefault(null);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new PhoneResources());
            DependencyService.RegisterSingleton<IBluetoothService>(new PhoneBluetoothService(this));
            DependencyService.RegisterSingleton<IRecordingService>(new PhoneRecordingService(this));
            DependencyService.RegisterSingleton<ICrashlyticsService>(new PhoneCrashlyticsService());
            Launcher.Opened += OnOpened;
            PhoneNotifications.NotificationSent += OnNotificationSent;
            PhoneNotifications.NotificationCanceled += OnNotificationCanceled;

            Run(() =>
            {
                ShinyHost.Init(platform, new ShinyAppStartup());
                App = new ixlaZo.App();
                App.SendStart();
                Sync();
            });
            if (App.MainPage == null)
                Print("! the app shows no page (see phone.log)");
            platform.StartTimer(TimeSpan.FromMilliseconds(250), Poll);
        }

        /// <summary>Runs func on the phone's main thread and returns its result.</summary>
        public T Run<T>(Func<T> func) => loop.Invoke(func);

        public void Run(Action action) => loop.Invoke(() =>
        {
            action();
            return 0;
        });

        /// <summary>Starts func on the main thread and waits (off it) for its task.</summary>
        public T Run<T>(Func<Task<T>> func) => loop.Invoke(func).GetAwaiter().GetResult();

        public void Run(Func<Task> func) => loop.Invoke(func).GetAwaiter().GetResult();

        /// <summary>Polls condition on the main thread until it holds or the time is up.</summary>
        public bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>The screen as it is now.</summary>
        public string Screen() => Run(() =>
        {
            Sync();
            return Render();
        });

        /// <summary>The first view (or settings section or cell) on the screen whose text contains text, or null.</summary>
        public BindableObject Find(string text) => Run(() =>
        {
            Sync();
            Render();
            return views.FirstOrDefault(v => v.Text.Contains(text))?.View;
        });

        /// <summary>Taps the button, cell, item or tappable whose text is (or else contains) text.</summary>
        public string Tap(string text) => Execute("tap " + Number(text, false));

        /// <summary>Answers the top dialog with the button reading buttonText.</summary>
        public string Answer(string buttonText) => Execute("tap " + Number(buttonText, true));

        int Number(string text, bool dialog) => Run(() =>
        {
            Sync();
            var screen = Render();
            if (dialog && MaterialDialog.OpenDialogs.Count == 0)
                throw new InvalidOperationException("No dialog is open.\n" + screen);
            var index = views.FindIndex(v => v.Tap != null && v.Text == text);
            if (index < 0)
                index = views.FindIndex(v => v.Tap != null && v.Text.Contains(text));
            if (index < 0)
                throw new InvalidOperationException($"Nothing to tap reads \"{text}\".\n" + screen);
            return index + 1;
        });

        /// <summary>
        /// Runs one command line on the main thread, prints its reply and then the screen, and
        /// returns the screen.
        /// </summary>
        public string Execute(string command)
        {
            commandRunning = true;
            try
            {
                var reply = Run(() => Command(command.Trim()));
                if (reply != null)
                    Print(reply);
                Thread.Sleep(SettleMilliseconds);
                var screen = Screen();
                Print(screen);
                return screen;
            }
            finally
            {
                commandRunning = false;
            }
        }

        string Command(string line)
        {
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string Word(int i) => i < words.Length ? words[i] : throw new ArgumentException($"{words[0]}: something is missing");
            Shown Numbered() => int.TryParse(Word(1), out var number) && number >= 1 && number <= views.Count ? views[number - 1] : throw new ArgumentException("no view " + words[1]);
            bool On() => Word(1) == "on" || (Word(1) == "off" ? false : throw new ArgumentException("say on or off"));
            if (words.Length == 0)
                return null;
            try
            {
                switch (words[0])
                {
                    case "tap":
                        var shown = Numbered();
                        if (shown.Tap == null)
                            return $"{words[1]} cannot be tapped";
                        shown.Tap();
                        return null;
                    case "type":
                        Type(Numbered().View as Entry ?? throw new ArgumentException($"{words[1]} is no entry"), words.Length > 2 ? words[2] : "");
                        return null;
                    case "pick":
                        var picker = Numbered().View as Picker ?? throw new ArgumentException($"{words[1]} is no picker");
                        var index = int.Parse(Word(2));
                        if (index < 0 || index >= picker.Items.Count)
                            return $"the picker has no item {index}";
                        picker.SelectedIndex = index;
                        return null;
                    case "date":
                        var datePicker = Numbered().View as DatePicker ?? throw new ArgumentException($"{words[1]} is no date picker");
                        datePicker.Date = DateTime.ParseExact(Word(2), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        if (datePicker == dateDialog)
                            datePicker.Unfocus();
                        return null;
                    case "tab":
                        var tabs = App.MainPage as TabbedPage ?? throw new ArgumentException("there are no tabs");
                        var tab = int.TryParse(Word(1), out var number) ? number : -1;
                        if (tab < 0 || tab >= tabs.Children.Count)
                            return "no tab " + words[1];
                        tabs.CurrentPage = tabs.Children[tab];
                        return null;
                    case "back":
                        return Back();
                    case "link":
                        App.SendOnAppLinkRequestReceived(new Uri(line.Substring(4).Trim()));
                        return null;
                    case "sleep":
                        Asleep = true;
                        App.SendSleep();
                        return null;
                    case "resume":
                        Asleep = false;
                        App.SendResume();
                        return null;
                    case "bt":
                        PhoneBluetooth.IsOn = On();
                        return null;
                    case "sensor":
                        PhoneBluetooth.SensorOn = On();
                        return null;
                    default:
                        return Help;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                return e.Message + "\n" + Help;
            }
            catch (Exception e)
            {
                // what the app throws while handling the command
                Report(e);
                return null;
            }
        }

        // Typing as on a phone: focus, the text, the keyboard's done key, focus leaves.
        static void Type(Entry entry, string text)
        {
            var controller = (IElementController)entry;
            controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            entry.Text = text;
            ((IEntryController)entry).SendCompleted();
            controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        }

        // The back key: closes the top dialog (by its dismiss button), popup or modal page, else
        // goes back in the current tab.
        string Back()
        {
            if (dateDialog != null)
            {
                dateDialog.Unfocus();
                return null;
            }
            var dialogs = MaterialDialog.OpenDialogs;
            if (dialogs.Count > 0)
            {
                var buttons = ((IElementController)dialogs[dialogs.Count - 1]).Descendants().OfType<Button>().ToList();
                if (buttons.Count < 2)
                    return "this dialog has no dismiss button";
                ((IButtonController)buttons[buttons.Count - 1]).SendClicked();
                return null;
            }
            var navigation = App.MainPage.Navigation;
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                _ = navigation.PopPopupAsync();
            else if (navigation.ModalStack.Count > 0)
                _ = navigation.PopModalAsync();
            else if ((App.MainPage is TabbedPage tabs ? tabs.CurrentPage : App.MainPage) is NavigationPage page && page.Navigation.NavigationStack.Count > 1)
                _ = page.PopAsync();
            else
                return "nothing to go back to";
            return null;
        }

        /// <summary>
        /// Sends appearing/disappearing as pages show and hide (the top modal page, else the main
        /// page, down through tabs and navigation), and marks shown pages as on the platform.
        /// </summary>
        void Sync()
        {
            var modals = App.MainPage?.Navigation.ModalStack;
            var chain = new List<Page>();
            for (var page = modals?.Count > 0 ? modals[modals.Count - 1] : App.MainPage; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
                chain.Add(page);
            foreach (var page in Enumerable.Reverse(shownPages).Where(p => !chain.Contains(p)))
                page.SendDisappearing();
            var appearing = chain.Where(p => !shownPages.Contains(p)).ToList();
            shownPages = chain;
            foreach (var page in chain.Concat(MaterialDialog.OpenDialogs).Concat(PopupNavigation.Instance.PopupStack))
                page.IsPlatformEnabled = true;
            foreach (var page in appearing)
                page.SendAppearing();
        }

        bool Poll()
        {
            if (disposed)
                return false;
            Sync();
            if (!commandRunning && !State().SequenceEqual(printedState))
                Print(Render());
            return true;
        }

        void Report(Exception e)
        {
            Log.Error(e, "Unhandled exception on the main thread");
            Print($"! {e.GetType().Name}: {e.Message}");
        }

        internal void Print(string text)
        {
            lock (printed)
                printed.Add(text);
            output?.Invoke(text);
        }

        void OnOpened(string url) => Print("opened " + url);

        void OnNotificationSent(Notification notification) => Print($"notification {notification.Id} sent: {notification.Title}: {notification.Message}");

        void OnNotificationCanceled(int id) => Print($"notification {id} cancelled");

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            Launcher.Opened -= OnOpened;
            PhoneNotifications.NotificationSent -= OnNotificationSent;
            PhoneNotifications.NotificationCanceled -= OnNotificationCanceled;
            loop.Stop();
            Log.Information("Phone stopped");
            Log.CloseAndFlush();
        }
    }
}
