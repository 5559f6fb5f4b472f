/*
 * Shows the signed-in employee's attendance logs, ten per page, and lets the user page through
 * them. The fields empCode, empID and pageIndex hold the state shared by every fetch. OnAppearing
 * fills in the employee code if none is set and then calls getLog. getLog posts that state to the
 * logs endpoint, replaces the list with the returned page and enables or disables Prev and Next
 * from the page count. The Prev and Next handlers move pageIndex and call getLog again.
 */
using Attendance.Mobile.Models;
using System;
using System.Net.Http;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;


namespace Attendance.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class logs : ContentPage
    {
        string empCode = "";
        long empID = 0;
        int pageIndex = 0;
        public logs()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                // The code is looked up only while no identifier is set, and pageIndex is not
                // reset here, so returning to the page reloads the page last viewed.
                if (string.IsNullOrWhiteSpace(empCode) && empID == 0)
                {
                    empCode = userInfo.getEmployeeCode();
                }
                getLog();
            }
            catch (Exception err)
            {
                await DisplayAlert("Error", err.Message, "Ok");
            }
        }

        private async void getLog()
        {
            aiLayout.IsVisible = true;
            ai.IsRunning = true;
            // Without an identifier, no request is sent and the overlay is hidden before the alert
            // is shown.
            if (string.IsNullOrWhiteSpace(empCode) && empID == 0)
            {
                aiLayout.IsVisible = false;
                ai.IsRunning = false;
                await DisplayAlert("Error", "Missing employee code. Register or update your information again.", "Ok");
            }
            else
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        // The server is asked for at most ten entries for page pageIndex, and it
                        // receives both identifiers.
                        var _para = new
                        {
                            eno = empID,
                            empCode = empCode,
                            take = 10,
                            page = pageIndex
                        };
                        client.BaseAddress = new Uri(appInfo.api);

                        string json = JsonConvert.SerializeObject(_para);
                        var data = new StringContent(json, Encoding.UTF8, "application/json");
                        var result = await client.PostAsync("/api/userAutentication/logs", data);
                        // A non-success status throws here, so the catch below handles HTTP errors
                        // as well as network and JSON failures.
                        result.EnsureSuccessStatusCode();
                        string resultContent = await result.Content.ReadAsStringAsync();
                        var _logs = JsonConvert.DeserializeObject<entLog>(resultContent);
                        // The list shows only the current page, not the pages already seen.
                        lstLog.ItemsSource = _logs.logs;

                        if (pageIndex > 0)  //current page is not 0 or 1
                        {
                            // For example, with pageIndex 2 and totalPages 3, both checks give 3,
                            // so Next is disabled and Prev is enabled. With pageIndex 1, the value
                            // 2 is less than 3, so Next stays enabled.
                            if ((pageIndex + 1) <= _logs.totalPages)  //total pages > current page index
                            {
                                if ((pageIndex + 1) >= _logs.totalPages)  //current page is already the last page
                                {
                                    btnNext.IsEnabled = false;
                                    if (_logs.totalPages > 0)
                                    {
                                        btnPrev.IsEnabled = true;
                                    }
                                }
                                else  //current page is not the last page yet. Next button is still clickable
                                {
                                    btnNext.IsEnabled = true;
                                    if (_logs.totalPages > 0)
                                    {
                                        btnPrev.IsEnabled = true;
                                    }
                                }
                            }
                            else  //current page is greater than the total pages
                            {
                                btnNext.IsEnabled = false;
                                btnPrev.IsEnabled = true;
                            }
                        }
                        else //current page is 0 or 1
                        {
                            btnPrev.IsEnabled = false;
                            // For example, with totalPages 1, both buttons end up disabled.
                            if (_logs.totalPages > 1)
                            {
                                btnNext.IsEnabled = true;
                            }
                            else
                            {
                                btnNext.IsEnabled = false;
                            }
                        }

                        aiLayout.IsVisible = false;
                        ai.IsRunning = false;
                    }
                }
                catch (Exception err)
                {
                    // A failed request leaves the list as it was, and the overlay is hidden.
                    aiLayout.IsVisible = false;
                    ai.IsRunning = false;
                    await DisplayAlert("Error", err.Message, "Ok");
                }
            }
        }

        private void btnPrev_Clicked(object sender, EventArgs e)
        {
            // This guard keeps pageIndex from going below zero.
            if (pageIndex > 0)
                pageIndex = pageIndex - 1;
            getLog();
        }

        private void btnNext_Clicked(object sender, EventArgs e)
        {
            // There is no upper bound here, so the button state set by getLog is what stops paging
            // past the last page.
            pageIndex++;
            getLog();
        }
    }
}
