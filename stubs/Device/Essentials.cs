// Stand-in for Xamarin.Essentials: the phone's GPS, installed app version and browser, as the
// pages call them. NuGet serves no build of it that works on this machine. The console phone
// and the tests set the phone's state through the members that the pages do not call.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsFromMockProvider { get; set; }
    }

    public static class Geolocation
    {
        /// <summary>
        /// The phone's current GPS fix; null while it has none.
        /// </summary>
        public static Location Fix { get; set; }

        public static Task<Location> GetLocationAsync()
        {
            return Task.FromResult(Fix);
        }
    }

    public static class VersionTracking
    {
        static string tracked;

        /// <summary>
        /// Reads the installed app's version: the Version of the running application's assembly.
        /// </summary>
        public static void Track()
        {
            var app = Xamarin.Forms.Application.Current;
            var info = app?.GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            tracked = info?.InformationalVersion.Split('+')[0];
        }

        public static string CurrentVersion
        {
            get
            {
                if (tracked == null)
                    Track();
                return tracked ?? "";
            }
        }
    }

    /// <summary>
    /// The phone's browser: it records and prints each address that it is asked to open.
    /// </summary>
    public static class Launcher
    {
        public static List<Uri> Opened { get; } = new List<Uri>();

        public static Task OpenAsync(Uri uri)
        {
            lock (Opened)
                Opened.Add(uri);
            Console.WriteLine("[browser] " + uri);
            return Task.CompletedTask;
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message)
        {
        }
    }
}
