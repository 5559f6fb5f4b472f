/*
 * Lets an employee mark attendance by photographing their face at a known place. The constructor
 * starts a once-a-second background poll. Each poll sends the device coordinates and the app
 * version to the nearest-centres endpoint and stores the reply text in _resultMessage, and the
 * coordinates in lat and lon. OnAppearing rejects mocked locations and devices without a camera,
 * makes the same server call once to set the buttons, then starts a clock timer that repaints the
 * location label from _resultMessage. btnPhoto_Clicked reads the shared lat and lon, takes a photo
 * and posts it base64-encoded to the face-authentication endpoint, opening the user detail page
 * when the reply has a positive id.
 */
using Attendance.Mobile.Models;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Media;
using System.Linq;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Plugin.Connectivity;
using Attendance.Mobile.Common.DownloadManager;
using Attendance.Mobile.ViewModels;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.IO;

namespace Attendance.Mobile.Views
{
    public partial class AboutPage : ContentPage
    {
        /// <summary>
        /// Serves as the page's BindingContext; btnPhoto_Clicked sets its isRunning while a face
        /// check is being sent.
        /// </summary>
        commonBind _bindingCommand;
        #region Variables
        public event EventHandler PositionChanged;
        /// <summary>
        /// True while a poll's location and server calls are in flight, so a tick that finds it set
        /// skips that second instead of sending an overlapping request.
        /// </summary>
        bool isProcessing = false;
        /// <summary>
        /// Last coordinates read by the poll or by OnAppearing; zero means no fix yet, and
        /// btnPhoto_Clicked refuses to send a photo while either value is zero.
        /// </summary>
        double lat = 0;
        double lon = 0;
        string address = "";
        /// <summary>
        /// Set when a mock location, a missing camera or a rejected app version is found; the poll
        /// only ever sets it to true, and only OnAppearing sets it back to false.
        /// </summary>
        public bool isError = false;
        /// <summary>
        /// Written by the poll and read by the clock timer that OnAppearing starts; it stays empty
        /// until a poll finishes, so until then the location label shows only the time.
        /// </summary>
        private string _resultMessage = "";
        // Counts the clocks that OnAppearing started; only the latest one keeps running.
        int clock = 0;
        #endregion
        private IDownloader downloader = DependencyService.Get<IDownloader>();


        /// <summary>
        /// Binds the page and starts the background location poll, which keeps running for as long
        /// as the page has a parent.
        /// </summary>
        public AboutPage()
        {
            InitializeComponent();

            _bindingCommand = new commonBind();
            this.BindingContext = _bindingCommand;

            // Each tick runs on the UI thread and hands the work to a task so the tick returns at
            // once; because the lambda is async, the task from StartNew completes at its first
            // await, so it is isProcessing, not that task, that keeps polls from overlapping.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                Task.Factory.StartNew(async () =>
                {
                    if (!isProcessing)
                    {
                        try
                        {
                            isProcessing = true;
                            // A null location skips the server call and leaves lat, lon and
                            // _resultMessage as the previous tick left them.
                            var location = await Geolocation.GetLocationAsync();
                            if (location != null)
                            {
                                try
                                {
                                    lat = location.Latitude;
                                    lon = location.Longitude;
                                    using (var client = new HttpClient())
                                    {
                                        string _localVersion = VersionTracking.CurrentVersion;
                                        // Strips any newline from the version string so that only
                                        // the version text goes into the request.
                                        _localVersion = _localVersion.Replace(System.Environment.NewLine, "");
                                        // The relative path given to PostAsync below is resolved
                                        // against this base address.
                                        client.BaseAddress = new Uri(appInfo.api);
                                        para _para = new para();
                                        _para.latitude = lat.ToString();
                                        _para.longitude = lon.ToString();
                                        _para.version = _localVersion;
                                        var json = JsonConvert.SerializeObject(_para);
                                        var data = new StringContent(json, Encoding.UTF8, "application/json");
                                        var result = await client.PostAsync("/api/userAutentication/getNearestCenters", data);
                                        var resultContent = await result.Content.ReadAsStringAsync();
                                        centerDetail _centerDetail = JsonConvert.DeserializeObject<centerDetail>(resultContent);
                                        // The detail value "_ver_error" marks an app version the
                                        // server rejects; an empty or whitespace detail means no
                                        // centre is near, and any other text is shown as the
                                        // current location.
                                        if (_centerDetail.detail != "_ver_error")
                                        {
                                            if (string.IsNullOrWhiteSpace(_centerDetail.detail))
                                            {
                                                _resultMessage = "You can not give attendance.";
                                            }
                                            else
                                            {
                                                _resultMessage = "Current location:" + _centerDetail.detail + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                            }
                                        }
                                        else
                                        {
                                            // On a version error the message still shows the
                                            // coordinates, but the page is flagged as failed and
                                            // the shown location is the marker text itself.
                                            isError = true;
                                            _resultMessage = "Current location:" + _centerDetail.detail + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    isProcessing = false;
                                }
                                finally
                                {
                                    // Whatever happens, including a failed request, isProcessing
                                    // goes back to false so the next tick can poll again; a failed
                                    // poll keeps the earlier message.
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
                }
                );

                // The poll stops once the page has been closed and has left the app.
                return Parent != null;
            });

        }


        /// <summary>
        /// Shows an alert that reports success or failure depending on whether the downloader says
        /// the file was saved.
        /// </summary>
        void OnFileDownloaded(object sender, DownloadEventArgs e)
        {
            if (e.FileSaved)
                DisplayAlert("Downloaded", "File Saved Successfully", "Close");
            else
                DisplayAlert("Failed.", "Error while saving the file", "Close");
        }
        /// <summary>
        /// Runs each time the page comes to the front. It resets the labels, disables both buttons
        /// and shows the busy overlay. It then rejects mocked locations, a missing camera, no
        /// connection and zero coordinates before asking the server for the nearest centre. The
        /// buttons stay disabled on every early return.
        /// </summary>
        protected async override void OnAppearing()
        {
            try
            {
                lblMessage.IsVisible = false;
                lblMessage.Text = "";
                btnPhoto.IsEnabled = false;
                aiLayout.IsVisible = true;
                ai.IsRunning = true;
                ai.IsVisible = true;
                lblMessageError.IsVisible = false;
                Location location = await Geolocation.GetLocationAsync();
                btnRegister.IsEnabled = false;
                btnPhoto.IsEnabled = false;
                // Mock detection only applies when a fix exists; a null location is reported
                // further down.
                if (location != null && location.IsFromMockProvider)
                {
                    ai.IsRunning = false;
                    ai.IsVisible = false;
                    lblMessageError.IsVisible = true;
                    lblMessageError.Text = "Fake GPS/Location detected on your device. Please turn off it, attendance only allowed with device gps.." + Environment.NewLine + Environment.NewLine +  "Warning: Disciplinary action will be taken against violators";
                    isError = true;
                    return;
                }
                // This return leaves isError true, so the finally block keeps the camera message
                // on screen.
                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    lblMessageError.IsVisible = true;
                    lblMessageError.Text = "Camera not found in your mobile.";                    
                    isError = true;
                    return;
                }
                // Reaching this point clears any error left from an earlier appearance, so the
                // finally block hides the overlay on success and on the remaining early returns.
                isError = false;
                ai.IsRunning = true;
                ai.IsVisible = true;
                lblMessageError.IsVisible = false;
                // With no connection, the alert is shown and the method returns with both buttons
                // still disabled.
                if (!CrossConnectivity.Current.IsConnected)
                {
                    await DisplayAlert("Failed", "Internet connection not available. Please try after some time.", "OK");
                    return;
                }
                
                image.Source = "noimage.png";
                if (location != null)
                {
                    // A reading of exactly 0 on either axis is treated as no fix at all.
                    if (location.Latitude == 0 || location.Longitude == 0)
                    {
                        await DisplayAlert("Failed", "Unable to connect with location. Please check your internet or GPS.", "OK");
                        return;
                    }
                    if (location != null)
                    {
                        lat = location.Latitude;
                        lon = location.Longitude;
                        // Declared outside the using block so that its detail can still decide the
                        // photo button's state after the client is disposed.
                        centerDetail _centerDetail = null;
                        using (var client = new HttpClient())
                        {
                            string _localVersion = VersionTracking.CurrentVersion;
                            _localVersion = _localVersion.Replace(System.Environment.NewLine, "");
                            client.BaseAddress = new Uri(appInfo.api);
                            para _para = new para();
                            _para.latitude = lat.ToString();
                            _para.longitude = lon.ToString();
                            _para.version = _localVersion;
                            var json = JsonConvert.SerializeObject(_para);
                            var data = new StringContent(json, Encoding.UTF8, "application/json");
                            var result = await client.PostAsync("/api/userAutentication/getNearestCenters", data);
                            var resultContent = await result.Content.ReadAsStringAsync();
                            _centerDetail = JsonConvert.DeserializeObject<centerDetail>(resultContent);
                            // An empty reply body deserializes to null and takes the
                            // technical-error branch, which shows the raw reply text in the
                            // location label.
                            if (_centerDetail != null)
                            {
                                if (_centerDetail.detail != "_ver_error")
                                {
                                    if (string.IsNullOrWhiteSpace(_centerDetail.detail))
                                    {
                                        lblLocation.Text = "You can not give attendance.";
                                        lblLocation.TextColor = Color.Red;
                                        btnPhoto.IsEnabled = false;
                                    }
                                    else
                                    {
                                        // The ID-photo button is shown only when the server says
                                        // this centre allows attendance with an ID.
                                        btnPhotoWithID.IsVisible = _centerDetail.isAttendanceWithIDAllowed;
                                        lblLocation.Text = "Current location:" + _centerDetail.detail + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                        lblLocation.TextColor = Color.Black;
                                        btnPhoto.IsEnabled = true;
                                    }
                                }
                                else
                                {
                                    // The version-error path sets isError so the finally block
                                    // keeps the overlay and the update message visible, and it
                                    // returns before the clock timer is started.
                                    isError = true;
                                    ai.IsRunning = false;
                                    ai.IsVisible = false;
                                    aiLayout.IsVisible = true;
                                    lblMessageError.IsVisible = true;
                                    lblLocation.Text = "Current location:" + _centerDetail.detail + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                    lblMessageError.Text = "You are using older version which is not allowed. Please update this with latest version.";
                                    return;
                                }
                                
                            }
                            else
                            {
                                // A null reply is treated like the version error: the overlay
                                // stays, the raw reply is shown, and no timer starts.
                                isError = true;
                                ai.IsRunning = false;
                                ai.IsVisible = false;
                                aiLayout.IsVisible = true;
                                lblMessageError.IsVisible = true;
                                lblLocation.Text = "Current location:" + resultContent + Environment.NewLine + " Latitude:" + lat.ToString() + ", Longitude:" + lon.ToString();
                                lblMessageError.Text = "Technical error please contact with concerned department.";
                                return;
                            }
                        }

                        // Both buttons are turned on only after the server call returns, the photo
                        // button only when a centre is near. Every failure path above returns
                        // before reaching this point.
                        btnRegister.IsEnabled = true;
                        btnPhoto.IsEnabled = !string.IsNullOrWhiteSpace(_centerDetail.detail);

                        // Repaints the location label once a second with the latest polled message
                        // and the device clock, for example "Current location:... Time: <now>".
                        // It runs until the page appears again and starts a newer clock, or the
                        // page has been closed.
                        int _clock = ++clock;
                        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                        {

                            // The text set on lblLocation above is replaced on the first tick, one
                            // second later, by the poll's latest message plus the current time.
                            lblLocation.Text = _resultMessage + Environment.NewLine + "  Time: "  + DateTime.Now;

                            return _clock == clock && Parent != null;
                        });

                    }
                }
                else
                {
                    // Reached when the location service returned no fix at all; the buttons stay
                    // disabled.
                    await DisplayAlert("Failed", "Unable to connect with location. Please check your internet or GPS.", "OK");
                }
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Location and permission failures and any other exception are only reported; the
                // buttons stay disabled until the page appears again.
                await DisplayAlert("Failed", fnsEx.Message, "OK");
            }
            catch (PermissionException pEx)
            {
                // Handle permission exception
                await DisplayAlert("Failed", pEx.Message, "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Failed", ex.Message, "OK");
            }
            finally
            {
                // A successful run, or an early return that did not set isError, hides the
                // spinner, the overlay and the error label here.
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
        /// Takes a front-camera photo and asks the server to match it to an employee at the current
        /// coordinates. A reply with a positive id opens userDetail. Any other reply shows the
        /// server's error, or a general message, and resets the preview and both buttons.
        /// </summary>
        private async void btnPhoto_Clicked(object sender, EventArgs e)
        {
            try
            {
                ai.IsRunning = true;
                ai.IsVisible = true;
                aiLayout.IsVisible = true;
                btnPhoto.IsEnabled = false;
                if (!CrossConnectivity.Current.IsConnected)
                {
                    await DisplayAlert("Failed", "Internet connection not available. Please try after some time.", "OK");
                    return;
                }
                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", ":( No camera available.", "OK");
                    return;
                }
                string currentAddress = "";
                // These coordinates come from the poll or from OnAppearing, whichever wrote them
                // last.
                if (lat == 0 || lon == 0)
                {
                    await DisplayAlert("Failed", "Unable to connect with location. Please check your internet or GPS.", "OK");
                    return;
                }
                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    await DisplayAlert("No Camera", "No camera available.", "OK");
                    return;
                }

                // PhotoSize.MaxWidthHeight with a MaxWidthHeight of 2000 limits the photo's larger
                // side to 2000 pixels before it is compressed at quality 75.
                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = "Test",
                    SaveToAlbum = false,
                    CompressionQuality = 75,
                    CustomPhotoSize = 50,
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    MaxWidthHeight = 2000,
                    DefaultCamera = CameraDevice.Front
                });
                // A null file means the camera closed without a photo; the finally block turns the
                // button back on.
                if (file == null)
                {
                    return;
                }
                lblMessage.IsVisible = true;
                lblMessage.Text = "Please wait authenticating...";
                // The photo is read once into memory for the upload; this stream is then disposed,
                // and the preview below opens its own.
                var _photoStream = file.GetStream();
                var _imageInArray = streamToByteArray(_photoStream);
                _photoStream.Dispose();
                // The preview factory reopens the photo file and deletes any album copy before
                // handing the stream to the image.
                image.Source = ImageSource.FromStream(() =>
                {
                    var stream = file.GetStream();
                    if (File.Exists(file.AlbumPath))
                    {
                        File.Delete(file.AlbumPath);
                    }
                    return stream;
                });
                // Base64 turns every 3 bytes into 4 characters, so a 300,000-byte photo becomes a
                // 400,000-character string in the request body.
                var _imageInBase64 = Convert.ToBase64String(_imageInArray);
                btnPhoto.IsEnabled = false;
                ai.IsRunning = true;
                ai.IsVisible = true;
                aiLayout.IsVisible = true;
                btnPhoto.IsEnabled = false;
                btnRegister.IsEnabled = false;
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri(appInfo.api);
                string _localVersion = VersionTracking.CurrentVersion;
                _localVersion = _localVersion.Replace(System.Environment.NewLine, "");
                // The request carries the photo, the shared coordinates, the employee code from
                // userInfo and the app version, with an empty address and isAuthWithID set to
                // false.
                para _para = new para { image = _imageInBase64, latitude = lat.ToString(), longitude = lon.ToString(), address = currentAddress, empCode = userInfo.getEmployeeCode(), version = _localVersion, isAuthWithID = false };
                _bindingCommand.isRunning = true;
                var json = JsonConvert.SerializeObject(_para);
                var data = new StringContent(json, Encoding.UTF8, "application/json");
                btnPhoto.IsEnabled = false;
                btnRegister.IsEnabled = false;
                // Both buttons are already off, so a second tap cannot send another photo while
                // this request is pending.
                var result = await client.PostAsync("/api/userAutentication/faceAuthentication", data);
                var resultContent = await result.Content.ReadAsStringAsync();
                client.Dispose();
                // A positive id means the face was matched; a null reply or an id of zero or less
                // falls to the failure branch.
                entUserDetail _userDetail = JsonConvert.DeserializeObject<entUserDetail>(resultContent);
                lblMessage.Text = "";
                lblMessage.IsVisible = false;
                if (_userDetail != null && _userDetail.id > 0)
                {
                    btnPhoto.IsEnabled = true;
                    await Navigation.PushAsync(new userDetail(_userDetail, false));
                }
                else
                {
                    btnPhoto.IsEnabled = true;
                    // The null-conditional covers a null reply, which then gets the general
                    // message instead of a server error.
                    if (!string.IsNullOrWhiteSpace(_userDetail?.errorMessage))
                    {
                        await DisplayAlert("Failed", _userDetail.errorMessage, "Ok");
                        image.Source = "noimage.png";
                        btnPhoto.IsEnabled = true;
                        btnRegister.IsEnabled = true;
                        ai.IsRunning = false;
                        ai.IsVisible = false;
                        aiLayout.IsVisible = false;
                    }
                    else
                    {
                        await DisplayAlert("Failed", "Your picture was not clear or registered with this app.", "Ok");
                        image.Source = "noimage.png";
                        btnPhoto.IsEnabled = true;
                        btnRegister.IsEnabled = true;
                        ai.IsRunning = false;
                        ai.IsVisible = false;
                        aiLayout.IsVisible = false;
                    }

                }
            }
            catch (Exception err)
            {
                // Any exception, such as a failed request or a reply that is not valid JSON, is
                // shown as is, and the preview goes back to the placeholder image.
                btnPhoto.IsEnabled = true;
                await DisplayAlert("Error", err.Message, "Ok");
                btnPhoto.IsEnabled = true;
                btnRegister.IsEnabled = true;
                ai.IsRunning = false;
                ai.IsVisible = false;
                aiLayout.IsVisible = false;
                image.Source = "noimage.png";
            }
            finally
            {
                // Every way out, the early returns included, leaves the overlay hidden and the
                // button on, so the user can try again.
                btnPhoto.IsEnabled = true;
                ai.IsRunning = false;
                ai.IsVisible = false;
                aiLayout.IsVisible = false;
            }
        }

        /// <summary>
        /// Copies the stream from its current position to its end in 16 KB chunks and returns the
        /// bytes. For example, a 40,000-byte photo is read as 16,384, then 16,384, then 7,232
        /// bytes, and the loop stops when Read returns 0. The input stream is left open for the
        /// caller to dispose.
        /// </summary>
        public byte[] streamToByteArray(System.IO.Stream input)
        {
            byte[] buffer = new byte[16 * 1024];

            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Opens the registration page on the navigation stack; the button is only turned on once
        /// OnAppearing's server call has succeeded.
        /// </summary>
        private async void btnRegister_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new newUser());
        }
        /// <summary>
        /// Opens the ID-based attendance page; its button is shown only when the nearest centre
        /// allows attendance with an ID.
        /// </summary>
        private async void btnPhotoWithID_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new attendanceWithID());
        }
    }
}
