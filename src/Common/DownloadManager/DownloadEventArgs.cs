using System;

namespace Attendance.Mobile.Common.DownloadManager
{
    /// <summary>
    /// Tells whether a downloaded file was saved.
    /// </summary>
    public class DownloadEventArgs : EventArgs
    {
        public bool FileSaved { get; set; }
    }
}
