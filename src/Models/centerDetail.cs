namespace Attendance.Mobile.Models
{
    /// <summary>
    /// The server's answer to the centre lookup: the nearest centre's name in detail (empty when
    /// none is near, "_ver_error" for a refused version).
    /// </summary>
    public class centerDetail
    {
        public string detail { get; set; }
        public bool isAttendanceWithIDAllowed { get; set; }
    }
}
