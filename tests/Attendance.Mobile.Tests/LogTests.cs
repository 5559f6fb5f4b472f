/*
 * Tests the attendance log page against the server's /logs answer, which keeps one employee's
 * records, sorts them newest first and cuts pages of take entries. OpenElevenEntries seeds the
 * store through the TestPhone constructor before Start, stores E1001 as the phone's code and opens
 * the log. The tests then page with Previous and Next and read the list's ItemsSource on the
 * platform thread.
 */
using Attendance.Mobile.Models;
using Attendance.Server;
using Xunit;

namespace Attendance.Mobile.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Opens the log of E1001, who has eleven entries, Centre 0 to Centre 10.
        /// </summary>
        static TestPhone OpenElevenEntries()
        {
            var phone = new TestPhone(store =>
            {
                // Twelve records one day apart: i from 0 to 10 for E1001 and i = 11 for E1002,
                // which the empCode filter drops. E1001 therefore has 11 entries, and Centre 10 is
                // the newest.
                for (int i = 0; i < 12; i++)
                    store.attendances.Add(new Attendance.Server.Attendance { empCode = i < 11 ? "E1001" : "E1002", location = "Centre " + i, time = new DateTime(2026, 12, 1).AddDays(i) });
            });
            phone.Start();
            userInfo.setEmployeeCode("E1001");
            phone.Go("Attendance Log");
            return phone;
        }

        [Fact]
        public void Log_PagesOfTenForTheStoredCode_WithPreviousAndNextRules()
        {
            using TestPhone phone = OpenElevenEntries();

            // With pages of ten, page 0 holds Centre 10 down to Centre 1 and totalPages = (11 + 10
            // - 1) / 10 = 2. Next is therefore on and Previous off, and page 1 holds only Centre
            // 0.
            Assert.Equal(10, Entries(phone).Count);
            Assert.Equal("Centre 10", Entries(phone)[0].location);
            Assert.False(phone.Enabled("btnPrev"));
            Assert.True(phone.Enabled("btnNext"));

            phone.Tap("btnNext");
            Assert.Equal(new[] { "Centre 0" }, Entries(phone).Select(e => e.location));
            Assert.True(phone.Enabled("btnPrev"));
            Assert.False(phone.Enabled("btnNext"));

            phone.Tap("btnPrev");
            Assert.Equal("Centre 10", Entries(phone)[0].location);
            Assert.False(phone.Enabled("btnPrev"));
        }

        [Theory]
        [InlineData("stopped")]
        [InlineData("error status")]
        public void Log_ServerFailsOnNext_TellsTheErrorAndKeepsThePage(string failure)
        {
            using TestPhone phone = OpenElevenEntries();
            // Either the server stops answering or TestPhone fails the /logs request. Alerts are
            // cleared so that exactly one error must come from the Next tap.
            if (failure == "stopped")
                phone.server.StopAsync().Wait();
            else
                phone.failing = "/logs";
            phone.alerts.Clear();

            phone.Tap("btnNext");

            Assert.StartsWith("Error: ", Assert.Single(phone.alerts));
            Assert.False(phone.Visible("aiLayout"));
            // The failed request leaves the first page's ten entries in the list.
            Assert.Equal(10, Entries(phone).Count);
        }

        [Fact]
        public void Log_NoStoredCode_AsksToRegister()
        {
            using TestPhone phone = new TestPhone().Start();
            phone.Go("Attendance Log");

            Assert.Contains("Error: Missing employee code. Register or update your information again.", phone.alerts);
        }

        [Fact]
        public void Log_NoEntries_NeitherButtonIsOn()
        {
            using TestPhone phone = new TestPhone().Start();
            // E1003 has no records, so totalPages = (0 + 10 - 1) / 10 = 0 and neither button turns
            // on.
            userInfo.setEmployeeCode("E1003");
            phone.Go("Attendance Log");

            Assert.Empty(Entries(phone));
            Assert.False(phone.Enabled("btnPrev"));
            Assert.False(phone.Enabled("btnNext"));
        }

        static List<entLogDetail> Entries(TestPhone phone)
        {
            // ItemsSource is read inside platform.Invoke and copied to a list, so the assertions
            // work on a snapshot.
            return phone.platform.Invoke(() => ((IEnumerable<entLogDetail>)phone.View<Xamarin.Forms.ListView>("lstLog").ItemsSource).ToList());
        }
    }
}
