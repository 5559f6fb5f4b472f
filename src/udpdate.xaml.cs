/*
 * Shows the installed and newest versions and lets the user open a download link by tapping the
 * new-version label. The constructor that takes a version captures the label's XAML text as the
 * link and attaches the tap handler. OnAppearing then fetches the server version, reads a stored
 * version from a file under the application-data folder, and overwrites both labels. After a tap,
 * the stored file is rewritten with the version passed to the constructor. Cancel navigates to
 * AboutPage.
 */
using System;
using System.IO;
using System.Net.Http;
using Attendance.Mobile.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Attendance.Mobile.Common.DownloadManager;

namespace Attendance.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class udpdate : ContentPage
    {
        TapGestureRecognizer tapGestureRecognizer;
        string _currentVersion = "";
        /// <summary>
        /// Only loads the XAML, so no tap handler is attached and the labels keep their XAML text.
        /// </summary>
        public udpdate()
        {
            InitializeComponent();
        }
        public udpdate(string version= "")
        {
            InitializeComponent();
            _currentVersion = version;
            // Captured at construction, so later changes to the label's text do not change the
            // address that is opened.
            string _link = lblNewVersion.Text;
            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += async (s, e) =>
            {
               
                // The link that the XAML gives is opened: OnAppearing puts the version in the
                // tapped label's text.
                await Launcher.OpenAsync(new Uri(_link));

                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string filename = Path.Combine(path, appInfo.versionFile);
                bool doesExist = File.Exists(filename);
                // The file is replaced only when it already exists. If it is absent, nothing is
                // written and OnAppearing shows an empty current version.
                if (doesExist)
                {
                    File.Delete(filename);
                    FileStream stream = new FileStream(filename, FileMode.OpenOrCreate);
                    using (StreamWriter file = new StreamWriter(stream))
                    {
                        file.WriteLine(_currentVersion);
                        file.Close();
                    }
                }


            };

            // OnAppearing later overwrites this with the file's content, which may be empty.
            lblCurrentVersion.Text = "Current Version : " + _currentVersion;
            lblNewVersion.GestureRecognizers.Add(tapGestureRecognizer);
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.BaseAddress = new Uri(appInfo.api);
                    var result = await client.GetAsync("/api/userAutentication/currentversion");
                    result.EnsureSuccessStatusCode();
                    string _version = await result.Content.ReadAsStringAsync();
                    _version = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(_version);

                    string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string filename = Path.Combine(path, appInfo.versionFile);
                    bool doesExist = File.Exists(filename);
                    // This local hides the field, so the version stored by the constructor is not
                    // changed here.
                    string _currentVersion = "";
                    if (doesExist)
                    {
                        _currentVersion = File.ReadAllText(filename);
                    }
                    lblNewVersion.Text = "New Version: " + _version;
                    lblCurrentVersion.Text = "Current Version: " + _currentVersion;
                }
            }
            catch (Exception err)
            {
                await DisplayAlert("Error", err.Message, "Ok");
            }
        }
        private void OnFileDownloaded(object sender, DownloadEventArgs e)
        {
            // Shows a success or failure alert depending on whether the download reports the file
            // as saved.
            if (e.FileSaved)
                DisplayAlert("Downloaded", "File Saved Successfully", "Close");
            else
                DisplayAlert("Failed.", "Error while saving the file", "Close");
        }
        private void btnUpdate_Clicked(object sender, EventArgs e)
        {
        }
            private async void btnCancel_Clicked(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new AboutPage());
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {

        }
    }
}
