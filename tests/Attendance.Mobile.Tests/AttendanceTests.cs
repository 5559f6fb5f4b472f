/*
 * Drives the attendance pages through a TestPhone that runs the server in-process and exposes
 * settable location, camera and connectivity through Geolocation, CrossMedia and
 * CrossConnectivity. Each test sets what it needs before Start, or before the tap that opens the
 * page reading it. It then taps or types and checks labels, button and overlay states, alerts and
 * the server's stored attendances. The first tests cover the main page's centre lookup and the
 * checks that block it. The rest cover taking the photo for attendance, with the stored code or
 * one typed on the ID page, and the timers those pages keep running.
 */
using Attendance.Mobile.Models;
using Attendance.Mobile.Views;
using Microsoft.AspNetCore.Builder;
using Plugin.Connectivity;
using Plugin.Media;
using Xamarin.Essentials;
using Xunit;

namespace Attendance.Mobile.Tests
{
    public class AttendanceTests
    {
        /// <summary>
        /// Shared by the "no fix" and "zero" cases, because the test expects a fix at latitude 0 to
        /// be rejected just like having no fix at all.
        /// </summary>
        const string NoFix = "Failed: Unable to connect with location. Please check your internet or GPS.";

        [Fact]
        public void AboutPage_NearACentre_ShowsItEnablesButtonsAndRefreshesWithTime()
        {
            using TestPhone phone = new TestPhone().Start();

            // With the phone's default fix, the server's NearestCentre picks Head Office. The
            // label must start with that line and a line break, and the two waits below expect a
            // later refresh to add a Time: part while keeping the same centre.
            Assert.StartsWith("Current location:Head Office" + Environment.NewLine, phone.Text("lblLocation"));
            Assert.True(phone.Enabled("btnPhoto"));
            Assert.True(phone.Visible("btnPhotoWithID"));
            // aiLayout is the blocking overlay, bound to the overlay column of the blocked cases
            // below; it stays hidden when no check failed.
            Assert.False(phone.Visible("aiLayout"));
            phone.WaitFor(() => phone.Text("lblLocation").Contains("Time:"));
            phone.WaitFor(() => phone.Text("lblLocation").StartsWith("Current location:Head Office"));
        }

        [Fact]
        public void AboutPage_CentreWithoutID_HidesTheIDButton()
        {
            using var phone = new TestPhone();
            // The fix is set before Start because the page looks up its centre as soon as the
            // phone starts. This point lies within the radius of North Campus Gate, whose
            // isAttendanceWithIDAllowed is false, so the ID button is hidden.
            Geolocation.Fix = new Location(28.6880, 77.2101);
            phone.Start();

            Assert.StartsWith("Current location:North Campus Gate", phone.Text("lblLocation"));
            Assert.False(phone.Visible("btnPhotoWithID"));
        }

        /// <summary>
        /// The checks that stop the page before or instead of the centre lookup.
        /// </summary>
        [Theory]
        [InlineData("mock", "Fake GPS/Location detected", null)]
        [InlineData("no camera", "Camera not found in your mobile.", null)]
        [InlineData("no network", null, "Failed: Internet connection not available. Please try after some time.")]
        [InlineData("no fix", null, NoFix)]
        [InlineData("zero", null, NoFix)]
        [InlineData("refused version", "You are using older version which is not allowed.", null)]
        public void AboutPage_Blocked(string state, string overlay, string alert)
        {
            // With lowestVersion 1.0.1, IsRefused compares the app's 1.0.0 and finds 1.0.0 <
            // 1.0.1. getNearestCenters then answers with detail _ver_error instead of a centre.
            // With 1.0.0 the app's version passes.
            using var phone = new TestPhone(store => store.lowestVersion = state == "refused version" ? "1.0.1" : "1.0.0");
            // "no fix" leaves Fix null and "zero" keeps the longitude with latitude 0. Every other
            // state uses the Head Office point, so only the state under test can block the page.
            Geolocation.Fix = state == "no fix" ? null : new Location(state == "zero" ? 0 : TestPhone.HeadOfficeLat, TestPhone.HeadOfficeLon)
            {
                IsFromMockProvider = state == "mock"
            };
            CrossMedia.Current.IsCameraAvailable = state != "no camera";
            CrossConnectivity.Current.IsConnected = state != "no network";
            phone.Start();

            // Whatever the cause, the photo button stays disabled. The overlay shows exactly for
            // the states with an overlay message, and the others report through an alert instead.
            Assert.False(phone.Enabled("btnPhoto"));
            Assert.Equal(overlay != null, phone.Visible("aiLayout"));
            if (overlay != null)
                Assert.StartsWith(overlay, phone.Text("lblMessageError"));
            if (alert != null)
                Assert.Contains(alert, phone.alerts);
        }

        [Fact]
        public void AboutPage_FarFromEveryCentre_CannotGiveAttendance()
        {
            using var phone = new TestPhone();
            Geolocation.Fix = new Location(10, 10);
            phone.Start();

            Assert.Equal("You can not give attendance.", phone.Text("lblLocation"));
            Assert.False(phone.Enabled("btnPhoto"));
        }

        [Fact]
        public void AboutPage_EmptyAnswer_ShowsTechnicalError()
        {
            // Port 0 lets the system pick a free port. The handler completes without writing, so
            // every request gets an empty response, which the page must turn into the technical
            // error shown on the overlay.
            WebApplication empty = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            empty.Run(context => Task.CompletedTask);
            using TestPhone phone = new TestPhone(otherServer: empty).Start();

            Assert.True(phone.Visible("aiLayout"));
            Assert.Equal("Technical error please contact with concerned department.", phone.Text("lblMessageError"));
        }

        [Fact]
        public void GiveAttendance_RegisteredFace_ShowsRecordedAttendance()
        {
            using TestPhone phone = new TestPhone().Start();
            // E1001 is registered and active, and the camera's default picture equals its
            // registered photo. faceAuthentication's comparison therefore matches, and the server
            // stores exactly one Attendance.
            userInfo.setEmployeeCode("E1001");

            phone.Tap("btnPhoto");

            Assert.IsType<userDetail>(phone.Shown);
            Assert.Equal("Asha Verma", phone.Text("lblName"));
            Assert.Equal("Accounts Finance", phone.Text("lblDepartment"));
            Assert.Equal("Head Office", phone.Text("lblAddress"));
            // The server sends sInTime in the yyyy-MM-dd HH:mm:ss format, so matching the stored
            // time in that format shows the page displays the server's time unchanged.
            Assert.Equal(phone.store.attendances.Single().time.ToString("yyyy-MM-dd HH:mm:ss"), phone.Text("lblInTime"));
        }

        /// <summary>
        /// The face check's other answers: no match, the server's own message, and a cancelled
        /// camera, which shows nothing.
        /// </summary>
        [Theory]
        [InlineData("other face", "E1001", "Failed: Your picture was not clear or registered with this app.")]
        [InlineData("registered face", "E1002", "Failed: Your registration is pending for approval.")]
        [InlineData("cancel", "E1001", null)]
        public void GiveAttendance_NotRecorded(string photo, string empCode, string alert)
        {
            using TestPhone phone = new TestPhone().Start();
            userInfo.setEmployeeCode(empCode);
            // "other face" gives bytes unlike E1001's photo, so faceAuthentication answers id 0
            // with no errorMessage. With E1002, Refusal stops first because that registration is
            // inactive. "cancel" leaves the camera with no photo, and no alert is expected.
            CrossMedia.Current.NextPhoto = photo == "cancel" ? null : photo == "other face" ? TestPhone.OtherFace() : TestPhone.RegisteredPhoto;
            // Drops the alerts raised during Start, such as the new-version prompt, so only this
            // tap's alerts are compared.
            phone.alerts.Clear();

            phone.Tap("btnPhoto");

            Assert.IsType<AboutPage>(phone.Shown);
            // The expected alert for E1002 is the server's refusal text with "Failed: " in front,
            // so the page adds that prefix to an errorMessage.
            Assert.Equal(alert == null ? new string[0] : new[] { alert }, phone.alerts);
            Assert.Empty(phone.store.attendances);
            Assert.True(phone.Enabled("btnPhoto"));
            Assert.False(phone.Visible("aiLayout"));
        }

        /// <summary>
        /// The page waits for the face check without blocking the main thread: it shows that it
        /// is authenticating while the server has not answered.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GiveAttendance_WhileTheServerChecks_ShowsItIsAuthenticating(bool withID)
        {
            using TestPhone phone = new TestPhone().Start();
            userInfo.setEmployeeCode("E1001");
            if (withID)
            {
                phone.Tap("btnPhotoWithID");
                phone.Type("txtEmployeeCode", "E1001");
            }
            // TestPhone holds the answer to this server path until phone.released is completed
            // further down.
            phone.holding = "/faceAuthentication";

            // The click goes through platform.Invoke rather than Tap, so the test can look at the
            // page while the held request is still unanswered.
            phone.platform.Invoke(() => phone.View<Xamarin.Forms.Button>("btnPhoto").SendClicked());

            Assert.Equal("Please wait authenticating...", phone.Text("lblMessage"));
            Assert.True(phone.Visible("aiLayout"));
            phone.released.SetResult();
            // Settle lets the released answer reach the page before the shown page is checked.
            phone.Settle();
            Assert.IsType<userDetail>(phone.Shown);
        }

        [Fact]
        public void AttendanceWithID_TypedID_ShowsRecordedAttendance()
        {
            using TestPhone phone = new TestPhone().Start();
            phone.Tap("btnPhotoWithID");
            Assert.IsType<attendanceWithID>(phone.Shown);
            // The first text names only the centre. The wait then expects a refresh to add the
            // fix's coordinates and a Time part, each after a line break.
            Assert.StartsWith("Current location:Head Office" + Environment.NewLine, phone.Text("lblLocation"));
            phone.WaitFor(() => phone.Text("lblLocation").StartsWith("Current location:Head Office"
                + Environment.NewLine + " Latitude:28.614, Longitude:77.2091" + Environment.NewLine + "  Time:"));

            phone.Type("txtEmployeeCode", "E1001");
            phone.Tap("btnPhoto");

            Assert.IsType<userDetail>(phone.Shown);
            Assert.Equal("Asha Verma", phone.Text("lblName"));
            Assert.Equal("E1001", phone.store.attendances.Single().empCode);
        }

        [Fact]
        public void AttendanceWithID_FarFromEveryCentre_CannotGiveAttendance()
        {
            using TestPhone phone = new TestPhone().Start();
            // The fix changes after Start but before the ID page opens, so that page's own lookup
            // finds no centre whose radius holds the point. It later adds a time line to the
            // refusal.
            Geolocation.Fix = new Location(10, 10);
            phone.Tap("btnPhotoWithID");

            Assert.Equal("You can not give attendance.", phone.Text("lblLocation"));
            Assert.False(phone.Enabled("btnPhoto"));
            phone.WaitFor(() => phone.Text("lblLocation").StartsWith("You can not give attendance." + Environment.NewLine + "  Time:"));
        }

        [Fact]
        public void AttendanceWithID_UnmatchedPhotoWithoutMessage_GoesBackToRoot()
        {
            using TestPhone phone = new TestPhone().Start();
            phone.Tap("btnPhotoWithID");
            // An unmatched photo makes the server answer id 0 without errorMessage. The ID page
            // must show the generic failure and return to the root page.
            CrossMedia.Current.NextPhoto = TestPhone.OtherFace();

            phone.Type("txtEmployeeCode", "E1001");
            phone.Tap("btnPhoto");

            Assert.Contains("Failed: Your picture was not clear or registered with this app.", phone.alerts);
            Assert.IsType<AboutPage>(phone.Shown);
        }

        [Fact]
        public void AttendanceWithID_CameraCancelled_CanTryAgain()
        {
            using TestPhone phone = new TestPhone().Start();
            phone.Tap("btnPhotoWithID");
            // A null photo stands for a cancelled camera; the page must stay usable for another
            // try.
            CrossMedia.Current.NextPhoto = null;

            phone.Tap("btnPhoto");

            Assert.True(phone.Enabled("btnPhoto"));
            Assert.False(phone.Visible("aiLayout"));
        }

        /// <summary>
        /// Each appearance of a page starts a clock that replaces the one before it, and a closed
        /// page's poll and clock stop.
        /// </summary>
        [Fact]
        public void AttendanceWithID_ShownAgainThenClosed_StopsItsTimers()
        {
            using TestPhone phone = new TestPhone().Start();
            // Counts the timers already running on the root page, so the checks below measure only
            // what the ID page adds.
            int onRoot = phone.platform.RunningTimers;
            phone.Tap("btnPhotoWithID");
            phone.Type("txtEmployeeCode", "E1001");
            phone.Tap("btnPhoto");

            // Going back from the attendance details makes the ID page appear again. Its poll plus
            // a clock that replaces the old one gives onRoot + 2; a clock added alongside the old
            // one would give onRoot + 3.
            phone.Back();
            phone.WaitFor(() => phone.platform.RunningTimers == onRoot + 2);

            // Closing the ID page stops both its poll and its clock, so the count returns to the
            // root's own.
            phone.Back();
            phone.WaitFor(() => phone.platform.RunningTimers == onRoot);
        }
    }
}
