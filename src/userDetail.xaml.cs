/*
 * Shows an attendance confirmation page, filling its labels from a user detail object and keeping
 * that user's employee code and ID; the log button handler shows any exception message in an
 * alert.
 */
using System;
using Attendance.Mobile.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Attendance.Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class userDetail : ContentPage
    {
        /// <summary>
        /// Both fields keep their defaults of empty string and zero unless the user-detail
        /// constructor runs.
        /// </summary>
        string _empCode ="";
        long _empID = 0;
        public userDetail()
        {
            InitializeComponent();
        }
        public userDetail(entUserDetail user,bool isFale)
        {
            InitializeComponent();
            // Removes every parenthesis, so a department of "(Sales)" shows as "Sales".
            lblDepartment.Text =user.department.Replace("(","").Replace(")","");
            lblMessage.Text = "Dear "+user.name + " your attendance has been recorded successfully";

            lblName.Text = user.name;
            lblInTime.Text = user.sInTime;
            lblAddress.Text = user.address;

            _empCode = user.empCode;
            _empID = user.userID;
        }
        async void btnLog_Clicked(object sender, EventArgs e)
        {
            try
            {

            }
            catch (Exception err)
            {
                await DisplayAlert("Error", err.Message, "Ok");
            }
        }
    }
}
