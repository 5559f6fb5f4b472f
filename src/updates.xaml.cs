/*
 * Shows the installed app version and the latest version returned by a web API, and reveals a
 * tappable link label when the two differ. The constructor wires the tap handler, OnAppearing
 * fetches and compares on every appearance, and any failure is shown in an alert.
 */
using Attendance.Mobile.Models;
using System;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Attendance.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class updates : ContentPage
    {
        string _currentVersion = "";
        TapGestureRecognizer tapGestureRecognizer = null;
        public updates()
        {           
            InitializeComponent();
            tapGestureRecognizer = new TapGestureRecognizer();
            // Tapping lblNewVersion opens its own Text as a URI, so that label must hold an
            // absolute address or the Uri constructor throws.
            tapGestureRecognizer.Tapped += async (s, e) =>
            {

                await Launcher.OpenAsync(new Uri(((Label)s).Text));
            };
            lblNewVersion.GestureRecognizers.Add(tapGestureRecognizer);
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            VersionTracking.Track();

            lblCurrentVersion.Text = "Current Version: " + VersionTracking.CurrentVersion;


            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(appInfo.api);
                    var result = await client.GetAsync("/api/userAutentication/currentversion");
                    result.EnsureSuccessStatusCode();
                    var _version = await result.Content.ReadAsStringAsync();
                    // The response body is a JSON string, so a body like "\"1.2\"" becomes 1.2
                    // before comparing.
                    _version = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(_version);

                    lblNew.Text = "New Version: " + _version;
                    // The comparison is plain text, so "1.2" and "1.2.0" count as different and
                    // show the link.
                    if (string.Compare(_version, VersionTracking.CurrentVersion) != 0) lblNewVersion.IsVisible = true;
                    else
                    {
                        lblCurrentVersion.IsVisible = true;
                        lblNewVersion.IsVisible = false;
                        lblNew.Text = "App is UpToDate.";
                    }
                }
            }
            catch (Exception err)
            {
                // Connection failures, non-success statuses from EnsureSuccessStatusCode and bad
                // JSON all land here, leaving the version labels unchanged.
                await DisplayAlert("Error", err.Message, "Ok");
            }


        }

        private async void Update_OnClicked(object sender, EventArgs e)
        {
        }
    }
}
