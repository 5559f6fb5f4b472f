using System.Collections.Generic;

namespace Attendance.Mobile.Models
{
    /// <summary>
    /// One page of an employee's attendance log.
    /// </summary>
    public class entLog
    {
        public List<entLogDetail> logs { get; set; }
        public int totalPages { get; set; }
    }

    /// <summary>
    /// One attendance: where and when. The log page's list binds both.
    /// </summary>
    public class entLogDetail
    {
        public string location { get; set; }
        public string _dt { get; set; }
    }
}
