namespace Attendance.Mobile.Common.DownloadManager
{
    /// <summary>
    /// A platform's file downloader, looked up through DependencyService.
    /// </summary>
    public interface IDownloader
    {
    }
}
