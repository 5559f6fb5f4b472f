namespace Attendance.Mobile.Models
{
    /// <summary>
    /// An employee as the server knows them: the registration sent and read back, and the
    /// attendance recorded by the face check.
    /// </summary>
    public class entUserDetail
    {
        public long id { get; set; }
        public long userID { get; set; }
        public string name { get; set; }
        public string department { get; set; }
        public string college { get; set; }
        public string photo { get; set; }
        public string empCode { get; set; }
        public bool isPhotoChanged { get; set; }
        /// <summary>
        /// Null: not registered; false: pending approval; true: active.
        /// </summary>
        public bool? isActive { get; set; }
        public string sInTime { get; set; }
        public string address { get; set; }
        public string errorMessage { get; set; }
    }
}
