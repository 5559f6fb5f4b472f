// Stand-in for the Xamarin.Forms platform, the part of the phone's Android head that loads App:
// no platform package of Xamarin.Forms is served here. It gives Xamarin.Forms its platform
// services (one main thread with a queue, its timers, the browser), shows the application's main
// page and takes the pages' alerts. The console phone and the tests drive the app through it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Attendance.Stubs
{
    public class PhonePlatform : IPlatformServices, IDisposable
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread mainThread;
        readonly List<Timer> timers = new List<Timer>();
        int operations;
        int running;
        bool disposed;

        /// <summary>
        /// Alerts shown and not yet answered, oldest first.
        /// </summary>
        public List<AlertArguments> Alerts { get; } = new List<AlertArguments>();

        /// <summary>
        /// Called on the main thread for each alert as it is shown.
        /// </summary>
        public Action<AlertArguments> Alerted { get; set; }

        public Application App { get; private set; }

        /// <summary>
        /// How many timers that the app started still run.
        /// </summary>
        public int RunningTimers
        {
            get
            {
                lock (timers)
                    return timers.Count;
            }
        }

        public PhonePlatform()
        {
            mainThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            mainThread.Start();
        }

        /// <summary>
        /// Starts the app as the phone's platform does, and shows its main page.
        /// </summary>
        public void Start(Func<Application> createApp)
        {
            Invoke(() =>
            {
                Device.PlatformServices = this;
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
                {
                    Alerts.Add(args);
                    Alerted?.Invoke(args);
                });
                App = createApp();
                App.DescendantAdded += (s, e) =>
                {
                    if (e.Element is Page page)
                        page.IsPlatformEnabled = true;
                };
                App.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                        Show(App.MainPage);
                };
                Show(App.MainPage);
            });
        }

        void Show(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is Shell shell)
            {
                shell.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Shell.CurrentItem))
                        ShowShellContent(shell);
                };
                ShowShellContent(shell);
                shell.SendAppearing();
            }
            else
            {
                page.SendAppearing();
            }
        }

        static void ShowShellContent(Shell shell)
        {
            if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                content.GetOrCreateContent();
        }

        /// <summary>
        /// The page on the screen.
        /// </summary>
        public Page Shown
        {
            get
            {
                Page main = App?.MainPage;
                if (main is Shell shell)
                    return shell.CurrentPage;
                return main;
            }
        }

        /// <summary>
        /// Answers the oldest alert: true for its accept button, false for its cancel button.
        /// </summary>
        public void Answer(bool accept)
        {
            Invoke(() =>
            {
                AlertArguments alert = Alerts[0];
                Alerts.RemoveAt(0);
                alert.SetResult(accept);
            });
        }

        /// <summary>
        /// Runs the work on the main thread and waits for it.
        /// </summary>
        public T Invoke<T>(Func<T> work)
        {
            if (Thread.CurrentThread == mainThread)
                return work();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action work)
        {
            Invoke(() =>
            {
                work();
                return true;
            });
        }

        /// <summary>
        /// Waits until the main thread has nothing left to do: its queue is empty and every
        /// handler that it started has ended or waits for an alert's answer.
        /// </summary>
        public void Settle(TimeSpan longest)
        {
            DateTime until = DateTime.UtcNow + longest;
            int quiet = 0;
            while (quiet < 5 && DateTime.UtcNow < until)
            {
                bool idle = queue.Count == 0 && running == 0 && (operations == 0 || Alerts.Count > 0);
                quiet = idle ? quiet + 1 : 0;
                Thread.Sleep(20);
            }
        }

        void Post(Action work)
        {
            try
            {
                if (!disposed)
                    queue.Add(work);
            }
            catch (InvalidOperationException)
            {
                // The phone was switched off while the work was on its way.
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext(this));
            foreach (Action work in queue.GetConsumingEnumerable())
            {
                running = 1;
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // What the app lets escape to the main loop is printed, as a phone's log would.
                    Console.Error.WriteLine("[app error] " + e);
                }
                running = 0;
            }
        }

        public void Dispose()
        {
            disposed = true;
            lock (timers)
            {
                foreach (Timer timer in timers)
                    timer.Dispose();
            }
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            queue.CompleteAdding();
            mainThread.Join(TimeSpan.FromSeconds(5));
        }

        class MainContext : SynchronizationContext
        {
            readonly PhonePlatform platform;

            public MainContext(PhonePlatform platform)
            {
                this.platform = platform;
            }

            public override void Post(SendOrPostCallback d, object state) => platform.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => platform.Invoke(() => d(state));

            public override void OperationStarted() => Interlocked.Increment(ref platform.operations);

            public override void OperationCompleted() => Interlocked.Decrement(ref platform.operations);

            public override SynchronizationContext CreateCopy() => this;
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class PhoneTicker : Ticker
        {
            readonly PhonePlatform platform;
            Timer timer;

            public PhoneTicker(PhonePlatform platform)
            {
                this.platform = platform;
            }

            protected override void EnableTimer()
            {
                timer = new Timer(_ => platform.Post(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
            }
        }

        // IPlatformServices

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Post(action);

        public Ticker CreateTicker() => new PhoneTicker(this);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Body: return 16;
                case NamedSize.Large: case NamedSize.Subtitle: return 20;
                case NamedSize.Title: case NamedSize.Header: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = await client.GetAsync(uri, cancellationToken);
                return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            throw new NotSupportedException("The phone stand-in has no isolated storage.");
        }

        public void OpenUriAction(Uri uri) => Xamarin.Essentials.Launcher.OpenAsync(uri);

        /// <summary>
        /// Runs the callback on the main thread every interval for as long as it returns true.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (!disposed && callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                {
                    timer.Dispose();
                    lock (timers)
                        timers.Remove(timer);
                }
            }), null, Timeout.Infinite, Timeout.Infinite);
            lock (timers)
            {
                if (disposed)
                    return;
                timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => queue.CompleteAdding();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(100, 20));
        }
    }
}
