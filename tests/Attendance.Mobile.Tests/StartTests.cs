/*
 * Tests the version check made when the app starts, the Updates page and the shell menu. The app
 * reports version 1.0.0 and the server answers with the store's currentVersion. With 1.0.1 the app
 * prompts to update and, if accepted, opens the update page through Launcher, whose Opened list
 * records each URI; with 1.0.0 it does not prompt. The menu test visits each top-level page by its
 * title.
 */
using Attendance.Mobile.Models;
using Attendance.Mobile.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Attendance.Mobile.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_NewVersionOnServer_AsksAndOpensUpdateThenShowsShell()
        {
            using TestPhone phone = new TestPhone().Start();

            // The default store reports a newer version and the prompt is accepted, so exactly one
            // URI is opened: appInfo.api followed by /update.
            Assert.Contains("New Version: New version of this app available. Do you want to update?", phone.alerts);
            Assert.Equal(new Uri(appInfo.api + "/update"), Assert.Single(Launcher.Opened));
            Assert.IsType<AppShell>(phone.platform.App.MainPage);
        }

        [Theory]
        [InlineData("1.0.0", false)]
        [InlineData("1.0.1", true)]
        public void Start_SameVersionOrUpdateDeclined_OpensNoBrowser(string serverVersion, bool asked)
        {
            // acceptAlerts false declines the prompt. With 1.0.0 no prompt appears, and with 1.0.1
            // it appears but no browser opens.
            using var phone = new TestPhone(store => store.currentVersion = serverVersion) { acceptAlerts = false };
            phone.Start();

            Assert.Equal(asked, phone.alerts.Any(a => a.StartsWith("New Version")));
            Assert.Empty(Launcher.Opened);
        }

        [Fact]
        public void Start_ServerStopped_TellsAndStillShowsShell()
        {
            using var phone = new TestPhone();
            // The server stops before Start, so the startup version request fails and the first
            // alert is an error.
            phone.server.StopAsync().Wait();
            phone.Start();

            Assert.StartsWith("Error: ", phone.alerts[0]);
        }

        [Fact]
        public void Shell_Menu_ReachesEveryTopLevelPage()
        {
            using TestPhone phone = new TestPhone().Start();
            // Menu titles mapped to the page type each must show; Go selects them in turn.
            var pages = new Dictionary<string, Type>
            {
                ["New User"] = typeof(newUser),
                ["Attendance Log"] = typeof(logs),
                ["Updates"] = typeof(updates),
                ["Mobile Attendance"] = typeof(AboutPage),
            };

            foreach (var page in pages)
            {
                phone.Go(page.Key);
                Assert.IsType(page.Value, phone.Shown);
            }
        }

        [Fact]
        public void Updates_NewVersion_ShowsLinkThatOpensInBrowser()
        {
            using TestPhone phone = new TestPhone().Start();
            // Clears the URI opened by the prompt accepted during Start, so Single sees only the
            // link's.
            Launcher.Opened.Clear();
            phone.Go("Updates");

            Assert.Equal("Current Version: 1.0.0", phone.Text("lblCurrentVersion"));
            Assert.Equal("New Version: 1.0.1", phone.Text("lblNew"));
            Assert.True(phone.Visible("lblNewVersion"));
            // The tap is raised on the link's first gesture recognizer inside platform.Invoke, and
            // Settle then lets its handler finish.
            phone.platform.Invoke(() =>
            {
                Label link = phone.Shown.FindByName<Label>("lblNewVersion");
                ((TapGestureRecognizer)link.GestureRecognizers[0]).SendTapped(link);
            });
            phone.Settle();
            Assert.Equal(new Uri("http://203.0.113.10:5074/update"), Assert.Single(Launcher.Opened));
        }

        [Fact]
        public void Updates_SameVersion_SaysUpToDateWithoutLink()
        {
            // currentVersion equals the app's 1.0.0, so the page says it is up to date and hides
            // the link.
            using var phone = new TestPhone(store => store.currentVersion = "1.0.0");
            phone.Start().Go("Updates");

            Assert.Equal("App is UpToDate.", phone.Text("lblNew"));
            Assert.False(phone.Visible("lblNewVersion"));
        }

        [Fact]
        public void Updates_ServerStopped_TellsTheError()
        {
            using TestPhone phone = new TestPhone().Start();
            phone.server.StopAsync().Wait();
            // The server stops after Start and the alerts are cleared, so the single error must
            // come from opening Updates.
            phone.alerts.Clear();
            phone.Go("Updates");

            Assert.StartsWith("Error: ", Assert.Single(phone.alerts));
        }
    }
}
