/*
 * Tests the New User page, which looks up an employee with getUserDetail and then registers or
 * replaces the photo with register. OpenNewUser opens the page, looks up a code and clears the
 * alerts so each test sees only its own. The server knows E1001 as active, E1002 as pending and
 * E1003 as unregistered. The tests check the page's messages and buttons, the code stored in
 * userInfo and the server's Registration.
 */
using Attendance.Mobile.Models;
using Attendance.Mobile.Views;
using Xunit;

namespace Attendance.Mobile.Tests
{
    public class RegisterTests
    {
        static TestPhone OpenNewUser(string empCode)
        {
            TestPhone phone = new TestPhone().Start();
            phone.Go("New User");
            phone.Type("txtEmpCode", empCode);
            phone.Tap("btnGetDetail");
            phone.alerts.Clear();
            return phone;
        }

        [Fact]
        public void Register_NewEmployeeWithPhoto_SavesPendingApprovalAndStoresCode()
        {
            using TestPhone phone = OpenNewUser("E1003");
            // E1003 has no registration, so getUserDetail returns photo and isActive as null and
            // the page offers Save.
            Assert.Equal("Meena Das", phone.Text("txtName"));
            Assert.Equal("Transport", phone.Text("txtDepartment"));
            Assert.Equal("Save", phone.View<Xamarin.Forms.Button>("btnSave").Text);

            phone.Tap("btnTakePhoto");
            phone.Tap("btnSave");

            // The server replies with different wording, so this success alert is the page's own
            // text.
            Assert.Equal(new[] { "Success: Your photo and information saved successfully and pending for approval." }, phone.alerts);
            Assert.IsType<AboutPage>(phone.Shown);
            // register marks the registration inactive and keeps the photo as sent. The photo
            // equals the base64 of RegisteredPhoto's bytes, which the camera gives by default.
            Assert.False(phone.store.Registration("E1003").isActive);
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(TestPhone.RegisteredPhoto)), phone.store.Registration("E1003").photo);
        }

        [Theory]
        [InlineData("E1001", "Your account already registered and active, you can give attendance.")]
        [InlineData("E1002", "Your account is registered but pending for approval. Please contact concerned department.")]
        [InlineData("NOBODY", "No information found. Please check your employee code or contact concerned department.")]
        public void GetDetail_TellsTheRegistrationStatus(string empCode, string message)
        {
            using TestPhone phone = OpenNewUser(empCode);

            // For an unknown code getUserDetail answers with empty text, which the page shows as
            // no information, with both buttons disabled.
            Assert.Equal(message, phone.Text("lblMessage"));
            Assert.Equal(empCode != "NOBODY", phone.Enabled("btnSave"));
            Assert.Equal(empCode != "NOBODY", phone.Enabled("btnTakePhoto"));
        }

        /// <summary>
        /// Also when a photo was taken for the employee looked up before.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Register_NewEmployeeWithoutPhoto_AsksForIt(bool photoForAnother)
        {
            using TestPhone phone = OpenNewUser(photoForAnother ? "E1001" : "E1003");
            // A photo taken after looking up E1001 must not carry over to the next lookup of
            // E1003.
            if (photoForAnother)
            {
                phone.Tap("btnTakePhoto");
                phone.Type("txtEmpCode", "E1003");
                phone.Tap("btnGetDetail");
                phone.alerts.Clear();
            }

            phone.Tap("btnSave");

            Assert.Equal(new[] { "Photo missing: Photo is missing" }, phone.alerts);
            // No registration is created and no code is stored, so getEmployeeCode gives an empty
            // string.
            Assert.Null(phone.store.Registration("E1003"));
            Assert.Equal("", userInfo.getEmployeeCode());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Update_NewPhotoAfterConfirmation_GoesBackToApproval(bool confirm)
        {
            using TestPhone phone = OpenNewUser("E1001");
            // acceptAlerts sets the answer given to the confirmation prompt that Save raises for
            // an existing registration.
            phone.acceptAlerts = confirm;

            phone.Tap("btnTakePhoto");
            phone.Tap("btnSave");

            Assert.Equal("Confirm!", phone.alerts[0].Split(':')[0]);
            // On confirm, register replaces the photo and sets isActive false, so the active
            // account goes back to pending. Declining leaves it active and stores no code.
            Assert.Equal(!confirm, phone.store.Registration("E1001").isActive);
            if (confirm)
                Assert.Equal("Success: Your information updated successfully and pending for approval.", phone.alerts[1]);
            Assert.Equal(confirm ? "E1001" : "", userInfo.getEmployeeCode());
        }

        [Fact]
        public void Update_WithoutPhoto_OnlyStoresTheCode()
        {
            using TestPhone phone = OpenNewUser("E1001");

            // Without a new photo, Save raises no alert and leaves the registration active, but
            // still stores the code and returns to the main page.
            phone.Tap("btnSave");

            Assert.Empty(phone.alerts);
            Assert.Equal("E1001", userInfo.getEmployeeCode());
            Assert.True(phone.store.Registration("E1001").isActive);
            Assert.IsType<AboutPage>(phone.Shown);
        }

        [Fact]
        public void Update_CodeTypedAfterTheLookup_WaitsForGetDetail()
        {
            using TestPhone phone = OpenNewUser("E1001");
            // A code typed after the lookup disables Save and the photo button until Get Detail
            // runs again, so the tap stores nothing.
            phone.Type("txtEmpCode", "E9999");

            phone.Tap("btnSave");

            Assert.False(phone.Enabled("btnSave"));
            Assert.False(phone.Enabled("btnTakePhoto"));
            Assert.Equal("", userInfo.getEmployeeCode());
        }

        [Fact]
        public void Register_ServerStopped_TellsTheErrorAndCanRetry()
        {
            using TestPhone phone = OpenNewUser("E1003");
            phone.Tap("btnTakePhoto");
            // The server stops only after the photo is taken, so just the save fails. The page
            // must report the error, hide lblMessage and re-enable both buttons for a retry.
            phone.server.StopAsync().Wait();

            phone.Tap("btnSave");

            Assert.StartsWith("Error: ", Assert.Single(phone.alerts));
            Assert.True(phone.Enabled("btnSave"));
            Assert.True(phone.Enabled("btnTakePhoto"));
            Assert.False(phone.Visible("lblMessage"));
        }
    }
}
