/*
 * Builds the application from its XAML, compiled at build time, and makes a new splash its first
 * main page.
 */
using Attendance.Mobile.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace Attendance.Mobile
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            MainPage = new splash();
        }
    }
}
