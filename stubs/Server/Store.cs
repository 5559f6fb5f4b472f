// Stand-in for the attendance server's data: the employee directory, the registrations, the work
// centres and the app versions, read from data.json at start. New registrations and attendance
// records are kept in memory while it runs.
using System.Globalization;
using System.Text.Json;

namespace Attendance.Server
{
    public class Employee
    {
        public string empCode { get; set; }
        public string name { get; set; }
        public string department { get; set; }
        public string college { get; set; }
    }

    public class Registration
    {
        public string empCode { get; set; }
        /// <summary>
        /// In data.json the photo's file beside it; once read, the photo in base64.
        /// </summary>
        public string photo { get; set; }
        public bool isActive { get; set; }
    }

    public class Centre
    {
        public string name { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
        public double radius { get; set; }
        public bool isAttendanceWithIDAllowed { get; set; }
    }

    public class Attendance
    {
        public long id { get; set; }
        public string empCode { get; set; }
        public string location { get; set; }
        public DateTime time { get; set; }
    }

    public class Store
    {
        public string currentVersion { get; set; }
        public string lowestVersion { get; set; }
        public List<Employee> employees { get; set; } = new List<Employee>();
        public List<Registration> registrations { get; set; } = new List<Registration>();
        public List<Centre> centres { get; set; } = new List<Centre>();
        public List<Attendance> attendances { get; } = new List<Attendance>();

        public static Store Load(string folder)
        {
            var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(Path.Combine(folder, "data.json")));
            foreach (Registration registration in store.registrations.Where(r => r.photo != null))
                registration.photo = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, registration.photo)));
            return store;
        }

        /// <summary>
        /// A version is refused when it is lower than the lowest accepted one, or is no version.
        /// </summary>
        public bool IsRefused(string version)
        {
            return !Version.TryParse(version, out Version given) || given < Version.Parse(lowestVersion);
        }

        /// <summary>
        /// The nearest centre whose radius holds the point, or null.
        /// </summary>
        public Centre NearestCentre(string latitude, string longitude)
        {
            if (!double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                || !double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                return null;
            return centres
                .Select(c => (centre: c, metres: Distance(lat, lon, c.latitude, c.longitude)))
                .Where(c => c.metres <= c.centre.radius)
                .OrderBy(c => c.metres)
                .Select(c => c.centre)
                .FirstOrDefault();
        }

        /// <summary>
        /// The great-circle distance in metres between two points.
        /// </summary>
        static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double radians = Math.PI / 180;
            double dLat = (lat2 - lat1) * radians;
            double dLon = (lon2 - lon1) * radians;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * radians) * Math.Cos(lat2 * radians) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public Employee Employee(string empCode)
        {
            return employees.FirstOrDefault(e => e.empCode == empCode);
        }

        public Registration Registration(string empCode)
        {
            return registrations.FirstOrDefault(r => r.empCode == empCode);
        }
    }
}
