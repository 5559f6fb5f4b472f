namespace Attendance.Mobile.Models
{
    /// <summary>
    /// The request body of the centre lookup, the detail lookup and the face check.
    /// </summary>
    public class para
    {
        public string latitude { get; set; }
        public string longitude { get; set; }
        public string version { get; set; }
        public string image { get; set; }
        public string address { get; set; }
        public string empCode { get; set; }
        public bool isAuthWithID { get; set; }
    }
}
