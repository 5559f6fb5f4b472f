/*
 * Registration page where a user enters an employee code, loads that employee's details from the
 * attendance API, takes a front-camera photo and posts the record back for saving or approval. Get
 * Detail must succeed before anything else: the constructor and every edit of the code field turn
 * Save and Take Photo off, and only a found record turns them on. The lookup sets isUpdate from
 * the record's isActive value, and that flag picks Save's path. A photo captured here is kept as
 * base64 in _imageInBase64 together with isTookPhoto, and both go into the JSON body sent to the
 * register endpoint.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Attendance.Mobile.Models;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Attendance.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class newUser : ContentPage
    {
        /// <summary>
        /// Base64 of the photo taken on this page; only btnTakePhoto_Clicked fills it, and each
        /// lookup empties it, so a photo loaded from the server never lands here.
        /// </summary>
        private string _imageInBase64 = "";
        /// <summary>
        /// True once a photo has been captured since the last lookup; it decides whether an update
        /// asks for confirmation and is sent as isPhotoChanged.
        /// </summary>
        private bool isTookPhoto = false;
        /// <summary>
        /// True when the last lookup found a registered account (isActive true or false); it
        /// switches Save between the update and new-registration paths.
        /// </summary>
        private bool isUpdate = false;
        public newUser()
        {
            InitializeComponent();
            // Both actions stay off until btnGetDetail_Clicked finds a record for the typed code.
            btnSave.IsEnabled = false;
            btnTakePhoto.IsEnabled = false;
        }

        private async void btnSave_Clicked(object sender, EventArgs e)
        {
            try
            {
                // isUpdate is set only by a successful detail lookup, so it reflects the last
                // employee loaded; typing another code turns Save off until the next lookup.
                if (isUpdate)
                {
                    // Only a new photo sends the account back for approval, so only then is the
                    // user asked to confirm; with no photo the flow continues as if Yes was
                    // chosen.
                    var _isConfirmToContinue = isTookPhoto
                                                ? await DisplayAlert("Confirm!", "Your information will again list for approval and not be able to give attendance in between. Are you sure want to update?", "Yes", "No")
                                                : true;

                    if (_isConfirmToContinue == true)
                    {
                        waitBar.IsVisible = true;
                        waitSpin.IsRunning = true;
                        lblMessage.IsVisible = true;
                        lblMessage.Text = "Please wait saving data.";
                        btnSave.IsEnabled = false;
                        btnTakePhoto.IsEnabled = false;
                        // The code is stored before the photo check, so it is kept even on the
                        // path below that posts nothing.
                        userInfo.setEmployeeCode(txtEmpCode.Text);
                        // Reaching here without a photo means none was taken since the lookup;
                        // nothing is posted, the buttons come back and the app moves on to
                        // AboutPage.
                        if (String.IsNullOrWhiteSpace(_imageInBase64))
                        {
                            btnSave.IsEnabled = true;
                            btnTakePhoto.IsEnabled = true;
                            await Navigation.PushAsync(new AboutPage());
                            return;
                        }

                        //call the registration api on update to save information with photo

                        var _userInformation = new entUserDetail()
                        {
                            name = this.txtName.Text,
                            department = this.txtDepartment.Text,
                            college = this.txtCollege.Text,
                            photo = _imageInBase64,
                            empCode = this.txtEmpCode.Text,
                            isPhotoChanged = isTookPhoto
                        };
                        // A new HttpClient is made for this call and disposed when the using block
                        // ends.
                        using (var client = new HttpClient())
                        {

                            // The request path starts with a slash, so it is resolved from the
                            // root of the host in appInfo.api, not under any path that address
                            // has.
                            client.BaseAddress = new Uri(appInfo.api);
                            var json = JsonConvert.SerializeObject(_userInformation);
                            var data = new StringContent(json, Encoding.UTF8, "application/json");

                            // The same register endpoint serves both new and updated records;
                            // isPhotoChanged in the body tells the server whether the photo is
                            // new.
                            var result = await client.PostAsync("/api/userAutentication/register", data);
                            string resultContent = await result.Content.ReadAsStringAsync();
                            // The result is read only from the response body, lower-cased: a body
                            // such as "Registration Successful" counts as success whatever the
                            // HTTP status.
                            if (resultContent.ToLower().Contains("success"))
                            {
                                if (!isUpdate)
                                {
                                    await DisplayAlert("Success", "Your photo and information saved successfully and pending for approval.", "Ok");
                                }
                                else
                                {
                                    // With a new photo the update message says approval is
                                    // pending; without one it only reports a save.
                                    if (isTookPhoto)
                                        await DisplayAlert("Success", "Your information updated successfully and pending for approval.", "Ok");
                                    else
                                        await DisplayAlert("Success", "Your information saved successfully.", "Ok");
                                }
                                
                                userInfo.setEmployeeCode(txtEmpCode.Text);
                                this.lblMessage.IsVisible = false;
                                this.lblMessage.Text = "";
                                btnSave.IsEnabled = true;
                                btnTakePhoto.IsEnabled = true;
                                await Navigation.PushAsync(new AboutPage());
                            }
                            else
                            {
                                if (resultContent == "Success")
                                {
                                    userInfo.setEmployeeCode(txtEmpCode.Text);
                                    await DisplayAlert("Success", "Your information saved successfully.", "Ok");
                                    btnSave.IsEnabled = true;
                                    btnTakePhoto.IsEnabled = true;
                                }
                                else
                                {
                                    lblMessage.IsVisible = false;
                                    // Any other body is shown to the user as the error text, and
                                    // both buttons come back so the user can try again.
                                    await DisplayAlert("Error", resultContent, "Ok");
                                    btnSave.IsEnabled = true;
                                    btnTakePhoto.IsEnabled = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // New registration: a photo is required, so the spinner and message go up
                    // first and are cleared by finally if the check below returns early.
                    waitSpin.IsRunning = true;
                    waitBar.IsVisible = true;
                    lblMessage.IsVisible = true;
                    lblMessage.Text = "Please wait saving data.";
                    btnSave.IsEnabled = false;
                    btnTakePhoto.IsEnabled = false;
                    // Without a captured photo the request is not sent; buttons are re-enabled and
                    // the user is told to take one.
                    if (String.IsNullOrWhiteSpace(_imageInBase64))
                    {
                        btnSave.IsEnabled = true;
                        btnTakePhoto.IsEnabled = true;
                        await DisplayAlert("Photo missing", "Photo is missing", "Ok");
                        return;
                    }
                    //call the registration api to save the new information with photo

                    var _userInformation = new entUserDetail()
                    {
                        name = this.txtName.Text,
                        department = this.txtDepartment.Text,
                        college = this.txtCollege.Text,
                        photo = _imageInBase64,
                        empCode = this.txtEmpCode.Text
                    };
                    using (var client = new HttpClient())
                    {

                        client.BaseAddress = new Uri(appInfo.api);
                        var json = JsonConvert.SerializeObject(_userInformation);
                        var data = new StringContent(json, Encoding.UTF8, "application/json");

                        // Sends the new record with the captured photo to the register endpoint;
                        // the result is read from the body as in the update path.
                        var result = await client.PostAsync("/api/userAutentication/register", data);
                        string resultContent = await result.Content.ReadAsStringAsync();
                        if (resultContent.ToLower().Contains("success"))
                        {
                            if (!isUpdate)
                            {
                                await DisplayAlert("Success", "Your photo and information saved successfully and pending for approval.", "Ok");
                            }
                            else
                            {
                                await DisplayAlert("Success", "Your information updated successfully and pending for approval.", "Ok");
                            }
                            this.lblMessage.IsVisible = false;
                            this.lblMessage.Text = "";
                            btnSave.IsEnabled = true;
                            btnTakePhoto.IsEnabled = true;
                            await Navigation.PushAsync(new AboutPage());
                        }
                        else
                        {
                            if (resultContent == "Success")
                            {
                                await DisplayAlert("Success", "Your information saved successfully.", "Ok");
                                btnSave.IsEnabled = true;
                                btnTakePhoto.IsEnabled = true;
                            }
                            else
                            {
                                lblMessage.IsVisible = false;
                                await DisplayAlert("Error", resultContent, "Ok");
                                btnSave.IsEnabled = true;
                                btnTakePhoto.IsEnabled = true;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Network errors, a bad base address or any other exception end up here; the
                // message is shown and both buttons are re-enabled.
                lblMessage.IsVisible = false;
                await DisplayAlert("Error", err.Message, "Ok");
                btnSave.IsEnabled = true;
                btnTakePhoto.IsEnabled = true;
            }
            finally
            {
                // Runs on every exit, early returns included, so the spinner and wait bar never
                // stay up.
                waitSpin.IsRunning = false;
                waitBar.IsVisible = false;
            }
        }



        /// <summary>
        /// A code typed after a lookup is not checked yet: Save and Take Photo wait for Get Detail.
        /// </summary>
        private void txtEmpCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the code leaves the loaded details unchecked for the new code, so saving
            // or taking a photo waits for another lookup.
            btnSave.IsEnabled = false;
            btnTakePhoto.IsEnabled = false;
        }

        private async void btnTakePhoto_Clicked(object sender, EventArgs e)
        {
            // Without a usable camera the buttons are re-enabled and the method stops before any
            // capture is tried.
            if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
            {
                btnSave.IsEnabled = true;
                btnTakePhoto.IsEnabled = true;
                await DisplayAlert("No Camera", ":( No camera available.", "OK");
                return;
            }

            // Takes a photo with the front camera without saving it to the album; with
            // PhotoSize.MaxWidthHeight the larger side is capped at 2000 pixels.
            var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
            {
                SaveToAlbum = false,
                DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Front,
                CompressionQuality = 75,
                CustomPhotoSize = 50,
                PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                MaxWidthHeight = 2000
            });

            // A null file means the user cancelled the camera; the earlier photo and flags stay as
            // they were.
            if (file == null)
                return;

            // The preview gets a factory that opens a fresh stream from the file each time the
            // image is loaded, separate from the stream read below.
            image.Source = ImageSource.FromStream(() =>
            {
                return file.GetStream();
            });

            // A second stream is read to the end for the upload copy and disposed at once; the
            // preview above does not depend on it.
            Stream _photoStream = file.GetStream();
            byte[] _imageInArray = streamToByteArray(_photoStream);
            _photoStream.Dispose();
            this._imageInBase64 = Convert.ToBase64String(_imageInArray);

            // Set last, so a photo is only counted as taken once its base64 is ready.
            isTookPhoto = true;
        }

        /// <summary>
        /// Copies a stream into a byte array in 16 KB chunks until Read returns 0. For a
        /// 40,000-byte stream the reads return 16,384, 16,384, 7,232 and then 0, giving a
        /// 40,000-byte array. The input is read from its current position and is not disposed here;
        /// the caller does that.
        /// </summary>
        public static byte[] streamToByteArray(Stream input)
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
        /// Decodes a base64 string into bytes; invalid text makes Convert.FromBase64String throw,
        /// and the exception is thrown on to the caller, whose catch shows its message.
        /// </summary>
        public static byte[] base64ToBytes(string base64)
        {
            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        private async void btnGetDetail_Clicked(object sender, EventArgs e)
        {
            try
            {
                using (var client = new HttpClient())
                {

                    client.BaseAddress = new Uri(appInfo.api);
                    //clear fields
                    txtCollege.Text = "";
                    txtName.Text = "";
                    txtDepartment.Text = "";
                    image.Source = "noimage.png";
                    _imageInBase64 = "";
                    isTookPhoto = false;
                    btnTakePhoto.IsEnabled = false;
                    btnSave.IsEnabled = false;
                    lblMessage.Text = "";
                    // Get Detail is turned off during the request to stop overlapping lookups, and
                    // finally turns it back on.
                    btnGetDetail.IsEnabled = false;
                    waitBar.IsVisible = true;
                    waitSpin.IsRunning = true;
                    var _para = new para()
                    {
                        empCode = txtEmpCode.Text
                    };
                    var json = JsonConvert.SerializeObject(_para);
                    var data = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    // IsBusy is set through the main-thread dispatcher so the UI shows the page as
                    // busy while the request runs.
                    Device.BeginInvokeOnMainThread(() => {
                        this.IsBusy = true;
                    });
                    var result = await client.PostAsync("/api/userAutentication/getUserDetail", data);
                    string resultContent = await result.Content.ReadAsStringAsync();
                    // A JSON body of null gives a null object and the not-found branch; a body
                    // that is not JSON throws and is reported by the catch.
                    var _aboutUser = JsonConvert.DeserializeObject<entUserDetail>(resultContent);
                    if (_aboutUser != null)
                    {
                        //user data found so apply editable mode otherwise not.
                        txtCollege.Text = _aboutUser.college;
                        txtDepartment.Text = _aboutUser.department;
                        txtName.Text = _aboutUser.name;
                        // An empty or whitespace photo leaves the noimage.png placeholder set
                        // earlier.
                        if (!string.IsNullOrWhiteSpace(_aboutUser.photo))
                        {
                            // The photo is decoded once, and the factory gives each read of this
                            // ImageSource a new stream over it.
                            byte[] _photo = base64ToBytes(_aboutUser.photo);
                            ImageSource imageSource = ImageSource.FromStream(() => new MemoryStream(_photo));
                            image.Source = imageSource;
                        }

                        btnTakePhoto.IsEnabled = true;
                        btnSave.IsEnabled = true;
                        btnGetDetail.IsEnabled = true;
                        waitBar.IsVisible = false;
                        waitSpin.IsRunning = false;
                        // isActive has three states: true means registered and active, false means
                        // registered but awaiting approval, and null means no registration yet, so
                        // Save stays a new registration.
                        if (_aboutUser.isActive == true)
                        {
                            lblMessage.Text = "Your account already registered and active, you can give attendance.";
                            this.lblMessage.IsVisible = true;
                            lblMessage.TextColor = Xamarin.Forms.Color.Green;
                            btnSave.Text = "Update";
                            this.isUpdate = true;
                        }
                        else if (_aboutUser.isActive == false)
                        {
                            lblMessage.Text = "Your account is registered but pending for approval. Please contact concerned department.";
                            this.lblMessage.IsVisible = true;
                            lblMessage.TextColor = Xamarin.Forms.Color.Red;
                            btnSave.Text = "Update";
                            this.isUpdate = true;
                        }
                        else if (_aboutUser.isActive == null)
                        {
                            lblMessage.Text = "";
                            this.lblMessage.IsVisible = false;
                            lblMessage.TextColor = Xamarin.Forms.Color.Green;
                            btnSave.Text = "Save";
                            this.isUpdate = false;
                        }
                    }
                    else
                    {
                        // No record for this code: the message explains it and Save and Take Photo
                        // stay off.
                        this.lblMessage.IsVisible = true;
                        lblMessage.TextColor = System.Drawing.Color.Red;
                        lblMessage.Text = "No information found. Please check your employee code or contact concerned department.";
                        btnTakePhoto.IsEnabled = false;
                        btnSave.IsEnabled = false;
                    }
                }
                this.IsBusy = false;

            }
            catch (Exception err)
            {
                await DisplayAlert("Error", err.Message, "Ok");
            }
            finally
            {
                // Resets the busy state and the wait indicators whether the lookup succeeded,
                // found nothing or threw.
                this.IsBusy = false;
                btnGetDetail.IsEnabled = true;
                waitBar.IsVisible = false;
                waitSpin.IsRunning = false;
            }
        }


    }
}
