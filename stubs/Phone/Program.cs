// Stand-in for the phone: the start of the app on this machine. It runs App on the platform
// stand-in of stubs/Device, prints the screen as text after each command and takes the user's
// touches as typed commands, from a terminal or a pipe.
// Start: dotnet run --project stubs/Phone -- --api http://127.0.0.1:5074
using System.Reflection;
using Attendance.Mobile;
using Attendance.Mobile.Models;
using Attendance.Stubs;
using Plugin.Connectivity;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Attendance.Phone
{
    public static class Program
    {
        const string Help = "commands: tap NAME | type NAME TEXT | back | menu | go TITLE | gps LAT LON [mock] | gps off"
            + " | camera FILE | camera cancel | camera none | net on|off | show | quit";

        static PhonePlatform platform;

        public static void Main(string[] args)
        {
            // The server stand-in on this machine, never the production address.
            int at = Array.IndexOf(args, "--api");
            appInfo.api = at >= 0 && at + 1 < args.Length ? args[at + 1] : "http://127.0.0.1:5074";
            // The phone's storage: the app's data folder lives beside the program.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(AppContext.BaseDirectory, "phone-data"));

            platform = new PhonePlatform();
            platform.Start(() => new App());
            Console.WriteLine(Help);
            Settle();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line == "quit")
                    break;
                Console.WriteLine("> " + line);
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
                Settle();
            }
            platform.Dispose();
        }

        static void Run(string line)
        {
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "tap":
                    platform.Invoke(() => Tap(rest));
                    break;
                case "type":
                    platform.Invoke(() => Type(words[1], words.Length > 2 ? words[2] : ""));
                    break;
                case "back":
                    platform.Invoke(() => platform.App.MainPage.Navigation.PopAsync());
                    break;
                case "menu":
                    platform.Invoke(() =>
                    {
                        foreach (ShellItem item in Shell().Items)
                            Console.WriteLine("  " + item.Title);
                    });
                    break;
                case "go":
                    platform.Invoke(() =>
                    {
                        Shell shell = Shell();
                        shell.CurrentItem = shell.Items.First(i => string.Equals(i.Title, rest, StringComparison.OrdinalIgnoreCase));
                    });
                    break;
                case "gps":
                    Geolocation.Fix = words[1] == "off" ? null : new Location(double.Parse(words[1]), double.Parse(words[2].Split(' ')[0]))
                    {
                        IsFromMockProvider = line.EndsWith(" mock")
                    };
                    break;
                case "camera":
                    CrossMedia.Current.IsCameraAvailable = rest != "none";
                    CrossMedia.Current.NextPhoto = rest == "none" || rest == "cancel" ? null : Path.GetFullPath(rest);
                    break;
                case "net":
                    CrossConnectivity.Current.IsConnected = rest == "on";
                    break;
                case "show":
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        static Shell Shell()
        {
            return platform.App.MainPage as Shell ?? throw new InvalidOperationException("The shell is not shown yet.");
        }

        /// <summary>
        /// Waits for the work to settle, asks the user to answer each alert, then prints the screen.
        /// </summary>
        static void Settle()
        {
            platform.Settle(TimeSpan.FromSeconds(15));
            platform.Invoke(Print);
            while (platform.Alerts.Count > 0)
            {
                AlertArguments alert = platform.Alerts[0];
                Console.WriteLine("[alert] " + alert.Title + ": " + alert.Message);
                if (alert.Accept == null)
                {
                    Console.WriteLine("        [" + alert.Cancel + "]");
                    platform.Answer(false);
                }
                else
                {
                    Console.WriteLine("        1: " + alert.Accept + "   2: " + alert.Cancel + "   (type 1 or 2)");
                    string answer = Console.ReadLine()?.Trim();
                    platform.Answer(answer == "1" || string.Equals(answer, alert.Accept, StringComparison.OrdinalIgnoreCase));
                }
                platform.Settle(TimeSpan.FromSeconds(15));
                platform.Invoke(Print);
            }
        }

        static void Print()
        {
            Page page = platform.Shown;
            Console.WriteLine("==== " + (page.Title ?? page.GetType().Name) + " ====");
            Print(page, Names(page), "  ");
            Console.WriteLine();
        }

        /// <summary>
        /// The x:Name of each named view of a page, from the page's fields.
        /// </summary>
        static Dictionary<object, string> Names(Page page)
        {
            var names = new Dictionary<object, string>();
            foreach (FieldInfo field in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (typeof(View).IsAssignableFrom(field.FieldType) && field.GetValue(page) is View view)
                    names[view] = field.Name;
            }
            return names;
        }

        static void Print(Element element, Dictionary<object, string> names, string indent)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            names.TryGetValue(element, out string name);
            switch (element)
            {
                case Label label:
                    string tap = label.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " (tap)" : "";
                    Console.WriteLine(indent + (name == null ? "" : name + ": ") + label.Text?.Replace("\n", "\n" + indent) + tap);
                    return;
                case InputView input:
                    Console.WriteLine(indent + "[" + name + ": " + input.Text + "]");
                    return;
                case Button button:
                    Console.WriteLine(indent + "<" + name + ": " + button.Text + ">" + (button.IsEnabled ? "" : " (off)"));
                    return;
                case ActivityIndicator spinner:
                    if (spinner.IsRunning)
                        Console.WriteLine(indent + "(busy)");
                    return;
                case ListView list:
                    foreach (object item in list.ItemsSource ?? Array.Empty<object>())
                    {
                        var cell = (ViewCell)list.ItemTemplate.CreateContent();
                        cell.BindingContext = item;
                        Console.WriteLine(indent + "-");
                        Print(cell.View, names, indent + "  ");
                    }
                    return;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
                Print(child, names, indent);
        }

        /// <summary>
        /// Taps the enabled button, or the tappable label, that has this x:Name or text.
        /// </summary>
        static void Tap(string target)
        {
            Page page = platform.Shown;
            Dictionary<object, string> names = Names(page);
            Element found = page.Descendants().FirstOrDefault(e => e is VisualElement v && v.IsVisible
                && ((names.TryGetValue(e, out string n) && n == target) || (e as Button)?.Text == target || (e as Label)?.Text == target));
            switch (found)
            {
                case Button button when button.IsEnabled:
                    button.SendClicked();
                    break;
                case Label label when label.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    foreach (TapGestureRecognizer recognizer in label.GestureRecognizers.OfType<TapGestureRecognizer>())
                        recognizer.SendTapped(label);
                    break;
                default:
                    throw new InvalidOperationException("Nothing to tap: " + target);
            }
        }

        static void Type(string target, string text)
        {
            Page page = platform.Shown;
            Dictionary<object, string> names = Names(page);
            var input = (InputView)names.First(n => n.Value == target && n.Key is InputView).Key;
            input.Text = text;
        }
    }
}
