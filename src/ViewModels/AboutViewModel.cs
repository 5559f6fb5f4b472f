namespace Attendance.Mobile.ViewModels
{
    /// <summary>
    /// The binding context that AboutPage.xaml declares; the page replaces it with a commonBind.
    /// </summary>
    public class AboutViewModel
    {
    }
}
