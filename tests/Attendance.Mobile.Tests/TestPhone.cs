using Attendance.Mobile;
using Attendance.Mobile.Models;
using Attendance.Server;
using Attendance.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Connectivity;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Attendance.Mobile.Tests
{
    /// <summary>
    /// A phone running App on the platform stand-in, against a server stand-in of its own on a
    /// free loopback port. Every alert is recorded and answered: its accept button when
    /// acceptAlerts is set, else its cancel button.
    /// </summary>
    public sealed class TestPhone : IDisposable
    {
        public const double HeadOfficeLat = 28.6140, HeadOfficeLon = 77.2091;
        public static readonly string RegisteredPhoto = Path.Combine(AppContext.BaseDirectory, "photos", "E1001.png");

        /// <summary>
        /// An image file that is not the registered photo.
        /// </summary>
        public static string OtherFace()
        {
            // Three bytes can never match the registered photo's content, so the camera copies a
            // different image.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            return path;
        }

        public readonly WebApplication server;
        public readonly Store store;
        public readonly PhonePlatform platform = new PhonePlatform();
        public readonly List<string> alerts = new List<string>();
        public bool acceptAlerts = true;

        /// <summary>
        /// Requests whose path ends with failing are answered 500 with a JSON error body; those
        /// whose path ends with holding wait until released, five seconds at most.
        /// </summary>
        public string failing, holding;
        public readonly TaskCompletionSource released = new TaskCompletionSource();

        public TestPhone(Action<Store> data = null, WebApplication otherServer = null)
        {
            // On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME. Each phone therefore
            // starts with an empty data folder, and userInfo's employee code file and the version
            // file are both absent.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            Geolocation.Fix = new Location(HeadOfficeLat, HeadOfficeLon);
            CrossMedia.Current.IsCameraAvailable = true;
            CrossMedia.Current.NextPhoto = RegisteredPhoto;
            CrossConnectivity.Current.IsConnected = true;
            Launcher.Opened.Clear();
            // Port 0 lets the system choose a free port. The real address is known only after
            // StartAsync.
            server = otherServer ?? Attendance.Server.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            store = server.Services.GetService<Store>();
            // A passed-in server may have no Store registered; the data callback is then skipped.
            if (store != null)
                data?.Invoke(store);
            server.Use(async (context, next) =>
            {
                string path = context.Request.Path.Value;
                // The hold is checked before the failure, so a path matching both first waits,
                // then gets the 500.
                if (holding != null && path.EndsWith(holding))
                    await Task.WhenAny(released.Task, Task.Delay(5000));
                if (failing != null && path.EndsWith(failing))
                {
                    context.Response.StatusCode = 500;
                    await context.Response.WriteAsJsonAsync(new { title = "Server error" });
                }
                else
                    await next();
            });
            server.StartAsync().Wait();
            // This must follow StartAsync, because before it Urls does not yet hold the bound
            // port.
            appInfo.api = server.Urls.First();
            platform.Alerted = alert =>
            {
                alerts.Add(alert.Title + ": " + alert.Message);
                // Removing the alert keeps platform.Alerts empty. Settle therefore waits for the
                // handler that awaited the alert to finish, instead of counting the handler as
                // idle.
                platform.Alerts.Remove(alert);
                // An alert with no accept button is answered false even when acceptAlerts is set.
                alert.SetResult(acceptAlerts && alert.Accept != null);
            };
        }

        /// <summary>
        /// Starts App as the phone does and waits for the shell's first page.
        /// </summary>
        public TestPhone Start()
        {
            platform.Start(() => new App());
            // The main page is first the App's and only later the Shell, so the Shell check comes
            // before asking what is shown.
            WaitFor(() => platform.App.MainPage is Shell && Shown is Views.AboutPage);
            Settle();
            return this;
        }

        public Page Shown => platform.Shown;

        public void Settle() => platform.Settle(TimeSpan.FromSeconds(10));

        public T View<T>(string name) where T : Element => platform.Invoke(() => Shown.FindByName<T>(name));

        public string Text(string label) => platform.Invoke(() => Shown.FindByName<Label>(label).Text);

        public bool Enabled(string button) => platform.Invoke(() => Shown.FindByName<Button>(button).IsEnabled);

        public bool Visible(string view) => platform.Invoke(() => Shown.FindByName<VisualElement>(view).IsVisible);

        public void Tap(string button)
        {
            platform.Invoke(() => Shown.FindByName<Button>(button).SendClicked());
            Settle();
        }

        public void Back()
        {
            // PopAsync runs on the main thread, and Settle then waits for the navigation to
            // finish.
            platform.Invoke(() => platform.App.MainPage.Navigation.PopAsync());
            Settle();
        }

        public void Type(string input, string text) => platform.Invoke(() => Shown.FindByName<InputView>(input).Text = text);

        /// <summary>
        /// Opens the shell's menu item with this title.
        /// </summary>
        public void Go(string title)
        {
            platform.Invoke(() =>
            {
                var shell = (Shell)platform.App.MainPage;
                shell.CurrentItem = shell.Items.First(i => i.Title == title);
            });
            Settle();
        }

        public void WaitFor(Func<bool> shown)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            while (!platform.Invoke(shown))
            {
                // After 15 seconds the test fails, and the message lists every alert seen so far.
                Assert.True(DateTime.UtcNow < until, "The phone never showed what the test waits for; alerts: " + string.Join(" | ", alerts));
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // The platform stops first, so its timers and main loop end before the server they
            // call goes away.
            platform.Dispose();
            server.StopAsync().Wait();
        }
    }
}
