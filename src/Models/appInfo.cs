namespace Attendance.Mobile.Models
{
    /// <summary>
    /// Where the app finds its server, and the name of the file in the app's data folder that
    /// keeps the installed version.
    /// </summary>
    public static class appInfo
    {
        /// <summary>
        /// The server's base address. The production server by default; the phone stand-in and
        /// the tests point it at this machine.
        /// </summary>
        public static string api { get; set; } = "http://203.0.113.10:5074";

        public static string versionFile { get; set; } = "version.txt";
    }
}
