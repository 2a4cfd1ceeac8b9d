// Stand-in for the phone's Xamarin.Forms platform (what Forms.Init sets up on a device): the main
// thread, timers, the animation ticker, named sizes and system styles; also the Shiny platform.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    /// <summary>
    /// The phone's main thread: one thread draining a queue, installed as its own
    /// SynchronizationContext so awaits started on it return to it.
    /// </summary>
    sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread;
        readonly Action<Exception> onError;

        public MainLoop(Action<Exception> onError)
        {
            this.onError = onError;
            thread = new Thread(Run) { IsBackground = true, Name = "phone main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            try
            {
                queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                // stopped: the phone is off
            }
        }

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs func on the main thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrent)
                return func();
            if (queue.IsAddingCompleted)
                throw new ObjectDisposedException("The phone's main loop has stopped.");
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            return done.Task.GetAwaiter().GetResult();
        }

        public void Stop() => queue.CompleteAdding();

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    onError(e);
                }
            }
        }
    }

    /// <summary>
    /// Forms' platform services on the phone's main loop, and the platform handed to Shiny.
    /// </summary>
    sealed class PhonePlatform : IPlatformServices, Shiny.IPlatform
    {
        readonly MainLoop loop;

        public PhonePlatform(MainLoop loop) => this.loop = loop;

        public bool IsInvokeRequired => !loop.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);

        public Ticker CreateTicker() => new PhoneTicker(loop);

        // Xamarin.Forms.Xaml must be there when DependencyService first scans (its ResourcesLoader).
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies()
            .Concat(new[] { typeof(Xamarin.Forms.Xaml.Extensions).Assembly, typeof(ixlaZo.App).Assembly })
            .Concat(typeof(ixlaZo.App).Assembly.GetReferencedAssemblies().Select(Assembly.Load))
            .Distinct()
            .ToArray();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                case NamedSize.Subtitle: return 18;
                case NamedSize.Header: return 22;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        // Runs callback on the main loop every interval while it returns true.
        public void StartTimer(TimeSpan interval, Func<bool> callback) => loop.Post(async _ =>
        {
            do
                await Task.Delay(interval);
            while (callback());
        }, null);

        public Color GetNamedColor(string name) => Color.Default;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void QuitApplication() => throw new NotSupportedException();
    }

    /// <summary>Animation frames (about 60 a second) on the main loop while Forms wants them.</summary>
    sealed class PhoneTicker : Ticker
    {
        readonly MainLoop loop;
        int generation;

        public PhoneTicker(MainLoop loop) => this.loop = loop;

        protected override void EnableTimer()
        {
            var mine = ++generation;
            loop.Post(async _ =>
            {
                while (mine == generation)
                {
                    await Task.Delay(16);
                    if (mine == generation)
                        SendSignals();
                }
            }, null);
        }

        protected override void DisableTimer() => generation++;
    }

    /// <summary>The system text styles a Forms platform provides.</summary>
    sealed class PhoneResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var dictionary = new ResourceDictionary();
            foreach (var key in new[] { Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey,
                Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey, Device.Styles.CaptionStyleKey })
                dictionary[key] = new Style(typeof(Label));
            return dictionary;
        }
    }
}
