/*
 * Runs an attendance page where the user types an employee code and takes a front-camera photo for
 * the server to check by face. Location decides whether a photo may be taken: OnAppearing reads
 * the device position, rejects mock-provider fixes and zero coordinates, asks the server's
 * getNearestCenters endpoint for a nearby center, and enables the photo button only when the
 * reply's detail is non-empty. A one-second poll started in the constructor keeps refreshing lat,
 * lon and _resultMessage. A second timer from OnAppearing copies that message into the location
 * label. The click handler sends the photo as Base64 with the shared lat, lon, employee code and
 * app version to faceAuthentication, and opens the user detail page when the reply has a positive
 * id.
 */
using Attendance.Mobile.Models;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Attendance.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class attendanceWithID : ContentPage
    {
        /// <summary>
        /// Guards the constructor's poll so that a new location read and server round-trip starts
        /// only after the previous one has finished; the finally blocks clear it whatever the
        /// outcome.
        /// </summary>
        bool isProcessing = false;
        /// <summary>
        /// Last known coordinates, written by both the poll and OnAppearing and read by
        /// btnPhoto_Clicked, which refuses to go on while either is still 0.
        /// </summary>
        double lat = default;
        double lon = default;
        private string _address = "";
        /// <summary>
        /// Set when a mock location is found or the server answers _ver_error; while it is true,
        /// the finally block of OnAppearing leaves the busy overlay on screen.
        /// </summary>
        public bool isError = false;
        /// <summary>
        /// Text built by the poll from the server's center detail and the coordinates; the
        /// OnAppearing timer shows it, so it is empty until the first poll succeeds.
        /// </summary>
        public string _resultMessage = "";
        /// <summary>
        /// Counts the clocks that OnAppearing started; only the latest one keeps running.
        /// </summary>
        int clock = 0;
        /// <summary>
        /// The constructor starts a poll that keeps refreshing _resultMessage until the page has
        /// been closed and has left the app.
        /// </summary>
        public attendanceWithID()
        {
            InitializeComponent();

            // Device.StartTimer repeats this callback every second for as long as it returns true.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                // The async work is handed to the thread pool and not awaited, so the timer
                // callback returns at once; only the isProcessing flag keeps later ticks from
                // starting overlapping requests.
                Task.Factory.StartNew(async () =>
                {
                    if (!isProcessing)
                    {

                        try
                        {
                            isProcessing = true;
                            // A null location skips the request, but the outer finally still
                            // resets isProcessing.
                            var location = await Geolocation.GetLocationAsync();
                            if (location != null)
                            {
                                try
                                {
                                    lat = location.Latitude;
                                    lon = location.Longitude;
                                    using (var client = new HttpClient())
                                    {
                                        // Unlike the request in OnAppearing, the poll sends the
                                        // app version, and the _ver_error reply to it is handled
                                        // below.
                                        string _localVersion = VersionTracking.CurrentVersion;
                                        _localVersion = _localVersion.Replace(Environment.NewLine, "");

                                        client.BaseAddress = new Uri(appInfo.api);
                                        var _para = new para
                                        {
                                            latitude = lat.ToString(),
                                            longitude = lon.ToString(),
                                            version = _localVersion
                                        };
                                        string json = JsonConvert.SerializeObject(_para);
                                        StringContent data = new StringContent(json, Encoding.UTF8, "application/json");

                                        // Any exception from the post or the parse is absorbed by
                                        // the catch blocks, which end this tick so the next one
                                        // tries again.
                                        var result = await client.PostAsync("/api/userAutentication/getNearestCenters", data);
                                        string resultContent = await result.Content.ReadAsStringAsync();
                                        var _detail = JsonConvert.DeserializeObject<centerDetail>(resultContent).detail;
                                        // There are three outcomes: _ver_error marks the page as
                                        // in error, an empty detail denies attendance, and
                                        // anything else is shown as the center detail with the
                                        // coordinates.
                                        if (_detail != "_ver_error")
                                        {
                                            // An empty detail from the server means no work center
                                            // is near enough, so the message tells the user
                                            // attendance is not allowed.
                                            if (string.IsNullOrWhiteSpace(_detail))
                                            {
                                                _resultMessage = "You can not give attendance.";

                                            }
                                            else
                                            {
                                                _resultMessage = "Current location:" + _detail + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                            }
                                        }
                                        else
                                        {
                                            // The message still embeds the raw detail, so the
                                            // label then reads "Current location:_ver_error"
                                            // followed by the coordinates.
                                            isError = true;
                                            _resultMessage = "Current location:" + _detail + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    isProcessing = false;
                                }
                                finally
                                {
                                    isProcessing = false;
                                }
                            }
                        }
                        catch
                        {
                            isProcessing = false;
                        }
                        finally
                        {
                            isProcessing = false;
                        }

                    }
                });
                // This is checked when the callback returns, not after the background work
                // finishes. Once the page is removed from its parent the timer stops, while a
                // request already in flight still completes.
                return Parent != null;
            });
        }
        /// <summary>
        /// Runs each time the page is shown. It resets the UI to a busy state with the photo button
        /// off, validates the location, asks the server for the nearest center and starts the label
        /// refresh timer.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // The busy indicator stays up while the location and server lookups run; the
                // finally block hides it again unless isError is set.
                lblMessage.IsVisible = false;
                lblMessage.Text = "";
                btnPhoto.IsEnabled = false;
                aiLayout.IsVisible = true;
                ai.IsRunning = true;
                ai.IsVisible = true;
                lblMessageError.IsVisible = false;
                var location = await Geolocation.GetLocationAsync();
                btnPhoto.IsEnabled = false;
                // A fix from a mock provider ends the method with the error label shown. isError
                // stays true, so the finally block leaves the overlay in place and the button
                // stays disabled.
                if (location != null && location.IsFromMockProvider)
                {
                    ai.IsRunning = false;
                    ai.IsVisible = false;
                    lblMessageError.IsVisible = true;
                    lblMessageError.Text = "Fake GPS/Location detected on your device. Please turn off it, attendance only allowed with device gps.." + Environment.NewLine + Environment.NewLine + "Warning: Disciplinary action will be taken against violators";
                    isError = true;
                    return;
                }
                isError = false;
                ai.IsRunning = true;
                ai.IsVisible = true;

                lblMessageError.IsVisible = false;
                // Without a connection the method returns after the alert with the button still
                // disabled; the finally block still hides the overlay.
                if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    await DisplayAlert("Failed", "Internet connection not available. Please try after some time.", "OK");
                    return;
                }
                // Clears any photo preview left from an earlier visit.
                image.Source = "noimage.png";
                if (location != null)
                {
                    // A coordinate of exactly 0 on either axis is treated as no fix, the same test
                    // btnPhoto_Clicked applies to lat and lon.
                    if (location.Latitude == 0 || location.Longitude == 0)
                    {
                        await DisplayAlert("Failed", "Unable to connect with location. Please check your internet or GPS.", "OK");
                        return;
                    }
                    centerDetail _centerDetail = null;
                    if (location != null)
                    {

                        lat = location.Latitude;
                        lon = location.Longitude;
                        // This request sends no version, so its reply is only tested for an empty
                        // detail.
                        using (var client = new HttpClient())
                        {
                            client.BaseAddress = new Uri(appInfo.api);
                            var _para = new para
                            {
                                latitude = lat.ToString(),
                                longitude = lon.ToString()
                            };
                            string json = JsonConvert.SerializeObject(_para);
                            StringContent data = new StringContent(json, Encoding.UTF8, "application/json");
                            var result = await client.PostAsync("/api/userAutentication/getNearestCenters", data);
                            string resultContent = await result.Content.ReadAsStringAsync();
                            _centerDetail = JsonConvert.DeserializeObject<centerDetail>(resultContent);
                            // Same rule as the poll: an empty detail means the device is not near
                            // any work center.
                            if (string.IsNullOrWhiteSpace(_centerDetail.detail))
                            {
                                lblLocation.Text = "You can not give attendance.";

                                lblLocation.TextColor = System.Drawing.Color.Red;
                                btnPhoto.IsEnabled = false;

                            }
                            else
                            {
                                lblLocation.Text = "Current location:" + _centerDetail.detail + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                lblLocation.TextColor = System.Drawing.Color.Black;
                                btnPhoto.IsEnabled = true;
                            }
                        }
                    }
                    // This runs after the center lookup and keeps the button off when the lookup
                    // found no work center near enough.
                    btnPhoto.IsEnabled = !string.IsNullOrWhiteSpace(_centerDetail.detail);

                    // Every second the label is overwritten with the polled message and the
                    // current time. Each appearance starts a new such timer, which stops the one
                    // before it; the last one stops once the page has been closed.
                    int _clock = ++clock;
                    Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        // Example: with _resultMessage "You can not give attendance." the label
                        // shows that line, a newline and "  Time: " with the current local time.
                        // The text set above is therefore replaced about a second after the timer
                        // starts.
                        lblLocation.Text = _resultMessage + Environment.NewLine + "  Time: " + DateTime.Now.ToString();
                        return _clock == clock && Parent != null;
                    });
                }
                else
                {
                    await DisplayAlert("Failed", "Unable to connect with location. Please check your internet or GPS.", "OK");
                    return;
                }
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                await DisplayAlert("Failed", fnsEx.Message, "OK");

            }
            // Handle not enough permissions
            catch (PermissionException pEx)
            {
                await DisplayAlert("Failed", pEx.Message, "OK");
            }
            catch (Exception ex)
            {
                // Unable to get location
                await DisplayAlert("Failed", ex.Message, "OK");
            }
            finally
            {
                // The overlay is hidden only when no error was flagged; after a mock-location or
                // _ver_error result the spinner and error label stay up.
                if (!isError)
                {
                    ai.IsRunning = false;
                    ai.IsVisible = false;
                    aiLayout.IsVisible = false;
                    lblMessageError.IsVisible = false;
                }
            }
        }
        /// <summary>
        /// Copies the stream from its current position to the end into a new byte array, reading up
        /// to 16 KB (16,384 bytes) at a time. The caller keeps ownership of input and disposes it.
        /// </summary>
        public byte[] streamToByteArray(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;

                // Read returns 0 only at end of stream. Example: if each read fills as much of the
                // buffer as it can, a 40,000-byte photo takes reads of 16,384, 16,384 and 7,232
                // bytes, then a 0 that ends the loop.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Takes a front-camera photo and posts it with the employee code and current coordinates
        /// for face authentication. Every exit, early returns included, passes through the finally
        /// block that re-enables the button and hides the overlay.
        /// </summary>
        private async void btnPhoto_Clicked(object sender, EventArgs e)
        {
            try
            {
                ai.IsRunning = true;
                ai.IsVisible = true;
                aiLayout.IsVisible = true;
                btnPhoto.IsEnabled = false;
                // Returning here still hides the overlay and turns the button back on, in the
                // finally block.
                if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    await DisplayAlert("Failed", "Internet connection not available. Please try after some time.", "OK");
                    return;
                }
                if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", ":( No camera available.", "OK");
                    return;
                }

                string currentAddress = "";
                // lat and lon hold the last values stored by OnAppearing or the poll, and both
                // must be non-zero before the camera opens.
                if (lat == 0 || lon == 0)
                {
                    await DisplayAlert("Failed", "Unable to connect with location. Please check your internet or GPS.", "OK");
                    return;
                }
                if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", "No camera available.", "OK");
                    return;
                }
                // PhotoSize.MaxWidthHeight with MaxWidthHeight 2000 limits the longer side of the
                // photo to 2000 pixels, and CompressionQuality 75 sets the JPEG quality.
                var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    Directory = "Test",
                    SaveToAlbum = false,
                    CompressionQuality = 75,
                    CustomPhotoSize = 50,
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                    MaxWidthHeight = 2000,
                    DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Front
                });

                // A null file means the user cancelled the camera; the finally block hides the
                // overlay.
                if (file == null)
                    return;

                lblMessage.IsVisible = true;
                lblMessage.Text = "Please wait authenticating...";
                // The photo is read into memory once for the upload. The stream can be disposed
                // here because the preview opens its own stream.
                Stream _photoStream = file.GetStream();
                byte[] _imageInArray = streamToByteArray(_photoStream);
                _photoStream.Dispose();
                // The factory runs when the Image loads its source. It opens a fresh stream and
                // deletes the album copy at that point, after the bytes for upload have already
                // been taken.
                image.Source = ImageSource.FromStream(() =>
                {
                    var stream = file.GetStream();

                    // Delete from album
                    if (File.Exists(file.AlbumPath))
                    {
                        File.Delete(file.AlbumPath);
                    }

                    return stream;
                });
                // Base64 grows the data by a third: a 30,000-byte photo becomes a 40,000-character
                // string in the JSON body.
                string _imageInBase64 = Convert.ToBase64String(_imageInArray);
                btnPhoto.IsEnabled = false;
                ai.IsRunning = true;
                ai.IsVisible = true;
                aiLayout.IsVisible = true;
                btnPhoto.IsEnabled = false;
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri(appInfo.api);
                string _localVersion = VersionTracking.CurrentVersion;
                _localVersion = _localVersion.Replace(Environment.NewLine, "");
                // The request carries the typed employee code and isAuthWithID set to true, along
                // with the photo, the coordinates and the app version with line breaks removed;
                // address is sent as the empty currentAddress.
                var _para = new para
                {
                    image = _imageInBase64,
                    latitude = lat.ToString(),
                    longitude = lon.ToString(),
                    address = currentAddress,
                    empCode = txtEmployeeCode.Text,
                    version = _localVersion,
                    isAuthWithID = true
                };
                string json = JsonConvert.SerializeObject(_para);
                StringContent data = new StringContent(json, Encoding.UTF8, "application/json");
                btnPhoto.IsEnabled = false;
                // The answer is awaited, so the page stays responsive and shows the overlay during
                // face checking.
                var result = await client.PostAsync("/api/userAutentication/faceAuthentication", data);
                string resultContent = await result.Content.ReadAsStringAsync();
                client.Dispose();
                // If deserializing yields null, for example from an empty body, the
                // null-conditional test below fails and the last branch runs.
                entUserDetail _userDetail = JsonConvert.DeserializeObject<entUserDetail>(resultContent);
                lblMessage.Text = "";
                lblMessage.IsVisible = false;
                // A positive id leads to the user detail page. A server errorMessage is shown and
                // the preview reset. Any other reply shows a generic failure and returns to the
                // root page.
                if (_userDetail != null && _userDetail.id > 0)
                {
                    btnPhoto.IsEnabled = true;
                    await Navigation.PushAsync(new userDetail(_userDetail, false));
                }
                else if (!string.IsNullOrWhiteSpace(_userDetail?.errorMessage))
                {
                    btnPhoto.IsEnabled = true;
                    await DisplayAlert("Failed", _userDetail.errorMessage, "Ok");
                    image.Source = "noimage.png";
                    btnPhoto.IsEnabled = true;
                    ai.IsRunning = false;
                    ai.IsVisible = false;
                    aiLayout.IsVisible = false;
                }
                else
                {
                    btnPhoto.IsEnabled = true;
                    await DisplayAlert("Failed", "Your picture was not clear or registered with this app.", "Ok");
                    image.Source = "noimage.png";
                    btnPhoto.IsEnabled = true;
                    ai.IsRunning = false;
                    ai.IsVisible = false;
                    aiLayout.IsVisible = false;
                    // Pops through the application's main page navigation, not this page's own,
                    // back to the root.
                    await Xamarin.Forms.Application.Current.MainPage.Navigation.PopToRootAsync();
                }
            }
            catch (Exception err)
            {
                btnPhoto.IsEnabled = true;
                // Any exception, such as a failed post or a reply that cannot be parsed, is shown
                // by its message, and the preview is reset.
                await DisplayAlert("Error", err.Message, "Ok");
                btnPhoto.IsEnabled = true;
                ai.IsRunning = false;
                ai.IsVisible = false;
                aiLayout.IsVisible = false;
                image.Source = "noimage.png";
            }
            finally
            {
                // Runs after every path, including after PushAsync, so the button is enabled and
                // the overlay hidden when the user later comes back to this page.
                btnPhoto.IsEnabled = true;
                ai.IsRunning = false;
                ai.IsVisible = false;
                aiLayout.IsVisible = false;
            }
        }

    }
}
