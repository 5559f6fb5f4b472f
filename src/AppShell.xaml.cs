/*
 * A Shell page whose content comes only from its XAML, which the constructor loads.
 */
using Xamarin.Forms;

namespace Attendance.Mobile
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
