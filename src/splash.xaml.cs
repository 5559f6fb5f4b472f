/*
 * Shows a splash page that asks the API for the current app version, shows it, and compares it
 * with the installed version from Xamarin.Essentials. On a mismatch it offers to open the update
 * page in the browser. Afterwards, or after any error, the shell replaces the main page.
 */
using System;
using System.Net.Http;
using Attendance.Mobile.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Attendance.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class splash : ContentPage
    {
        public splash()
        {
            InitializeComponent();
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            using (HttpClient client = new HttpClient())
            {
                // Any failure in this block, such as a non-success status or a body that is not a
                // JSON string, goes to the error alert and still reaches the shell.
                try
                {
                    client.BaseAddress = new Uri(appInfo.api);
                    var result = await client.GetAsync("/api/userAutentication/currentversion");
                    result.EnsureSuccessStatusCode();
                    string _version = await result.Content.ReadAsStringAsync();
                    // The body is a JSON string, so a response of "1.4" with its quotes becomes
                    // 1.4 without them.
                    _version = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(_version);
                    lblVersion.Text = "Version: " + _version;

                    VersionTracking.Track();

                    string _localVersion = VersionTracking.CurrentVersion;
                    // Line breaks are removed from the installed version so they cannot make it
                    // differ from the server version.
                    _localVersion = _localVersion.Replace(Environment.NewLine, "");
                    // Any difference triggers the prompt, not just an older local version: local
                    // "1.3" against "1.4" prompts, and so does "1.5" against "1.4".
                    if (string.Compare(_localVersion,_version) != 0)
                    {
                        bool _response = await DisplayAlert("New Version", "New version of this app available. Do you want to update?", "Yes! Update", "No! Later");

                        if (_response)
                        {
                            await Launcher.OpenAsync(new Uri(appInfo.api + "/update"));
                        }
                    }
                }
                catch (Exception err)
                {
                    await DisplayAlert("Error", err.Message, "Ok");
                }


                // Reached whether the user accepts or declines, or the check fails, so the app
                // continues after the browser opens.
                Application.Current.MainPage = new AppShell();
            }
        }

    }
}
