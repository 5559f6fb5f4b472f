using System;
using System.IO;

namespace Attendance.Mobile.Models
{
    /// <summary>
    /// The employee code kept on the phone across runs, in a file of the app's data folder.
    /// </summary>
    public static class userInfo
    {
        static string codeFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "employeeCode.txt"); }
        }

        /// <summary>
        /// The stored employee code, or "" while none is kept.
        /// </summary>
        public static string getEmployeeCode()
        {
            return File.Exists(codeFile) ? File.ReadAllText(codeFile).Trim() : "";
        }

        public static void setEmployeeCode(string empCode)
        {
            File.WriteAllText(codeFile, empCode ?? "");
        }
    }
}
