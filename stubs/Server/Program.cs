// Stand-in for the attendance server that the app talks to at appInfo.api: the API the pages
// call, served from the data in data.json. The face check is a plain stand-in for a face
// recognition service: a photo matches when its bytes equal the registered photo's.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5074
using Attendance.Mobile.Models;

namespace Attendance.Server
{
    public class LogQuery
    {
        public string empCode { get; set; }
        public int take { get; set; }
        public int page { get; set; }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            builder.Services.AddSingleton(Store.Load(AppContext.BaseDirectory));
            WebApplication app = builder.Build();

            RouteGroupBuilder api = app.MapGroup("/api/userAutentication");

            api.MapGet("/currentversion", (Store store) => Results.Json(store.currentVersion));

            api.MapPost("/getNearestCenters", (para query, Store store) =>
            {
                if (!string.IsNullOrEmpty(query.version) && store.IsRefused(query.version))
                    return Results.Json(new { detail = "_ver_error", isAttendanceWithIDAllowed = false });
                Centre centre = store.NearestCentre(query.latitude, query.longitude);
                return Results.Json(new { detail = centre?.name ?? "", isAttendanceWithIDAllowed = centre?.isAttendanceWithIDAllowed ?? false });
            });

            api.MapPost("/getUserDetail", (para query, Store store) =>
            {
                lock (store)
                {
                    Employee employee = store.Employee(query.empCode);
                    if (employee == null)
                        return Results.Text("");
                    Registration registration = store.Registration(employee.empCode);
                    return Results.Json(new
                    {
                        employee.name,
                        employee.department,
                        employee.college,
                        registration?.photo,
                        isActive = registration?.isActive
                    });
                }
            });

            api.MapPost("/register", (entUserDetail registering, Store store) =>
            {
                lock (store)
                {
                    if (store.Employee(registering.empCode) == null)
                        return Results.Text("No employee has the code " + registering.empCode + ".");
                    if (string.IsNullOrWhiteSpace(registering.photo))
                        return Results.Text("The photo is missing.");
                    Registration registration = store.Registration(registering.empCode);
                    if (registration == null)
                    {
                        registration = new Registration { empCode = registering.empCode };
                        store.registrations.Add(registration);
                    }
                    registration.photo = registering.photo;
                    registration.isActive = false;
                    return Results.Text("Success: the registration is saved and pending approval.");
                }
            });

            api.MapPost("/faceAuthentication", (para query, Store store) =>
            {
                lock (store)
                {
                    string refusal = Refusal(query, store, out Employee employee, out Centre centre);
                    if (refusal != null)
                        return Results.Json(new { id = 0, errorMessage = refusal });
                    if (query.image != store.Registration(employee.empCode).photo)
                        return Results.Json(new { id = 0 });
                    var attendance = new Attendance
                    {
                        id = store.attendances.Count + 1,
                        empCode = employee.empCode,
                        location = centre.name,
                        time = DateTime.Now
                    };
                    store.attendances.Add(attendance);
                    return Results.Json(new
                    {
                        attendance.id,
                        userID = store.employees.IndexOf(employee) + 1,
                        employee.name,
                        employee.department,
                        employee.empCode,
                        sInTime = attendance.time.ToString("yyyy-MM-dd HH:mm:ss"),
                        address = centre.name
                    });
                }
            });

            api.MapPost("/logs", (LogQuery query, Store store) =>
            {
                lock (store)
                {
                    List<Attendance> entries = store.attendances
                        .Where(a => a.empCode == query.empCode)
                        .OrderByDescending(a => a.time)
                        .ToList();
                    int take = Math.Max(query.take, 1);
                    return Results.Json(new
                    {
                        logs = entries.Skip(query.page * take).Take(take)
                            .Select(a => new { a.location, _dt = a.time.ToString("yyyy-MM-dd HH:mm:ss") }),
                        totalPages = (entries.Count + take - 1) / take
                    });
                }
            });

            return app;
        }

        /// <summary>
        /// Why the face check is refused before the photo is compared, or null.
        /// </summary>
        static string Refusal(para query, Store store, out Employee employee, out Centre centre)
        {
            employee = store.Employee(query.empCode);
            centre = store.NearestCentre(query.latitude, query.longitude);
            if (store.IsRefused(query.version))
                return "You are using older version which is not allowed. Please update this with latest version.";
            Registration registration = employee == null ? null : store.Registration(employee.empCode);
            if (registration == null)
                return "The employee code " + query.empCode + " is not registered.";
            if (!registration.isActive)
                return "Your registration is pending for approval.";
            if (centre == null)
                return "You are not near any work centre.";
            if (query.isAuthWithID && !centre.isAttendanceWithIDAllowed)
                return "Attendance with ID is not allowed at " + centre.name + ".";
            return null;
        }
    }
}
