// Stand-in for Android starting and driving the app (the launcher): it starts the app's launcher activity on
// the Android stand-in, shows the screen as text (Screen.cs) and takes the user's touches and the device's
// input as typed commands, one a line, until "quit" or the end of the input (see the README).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Gms.Location;
using Android.Host;
using Android.Locations;
using LorroLio.Helpers;
using Plugin.BLE;
using Xamarin.Forms;
using ZensaRen.Droid;

namespace AndroidHost
{
    static class Program
    {
        const string Commands = "show, tap TEXT, type PLACEHOLDER TEXT, toggle TEXT, select N, swipe, menu, back, answer yes|no, action TEXT, "
            + "gps LAT LON KMH [HEADING] [ACCURACY], gps on|off, network LAT LON, route FILE, activity vehicle|foot|still [CONFIDENCE], geofence exit, alarm, job ID, "
            + "motion AX AY AZ, bluetooth on|off, tag NAME, obd NAME, obd rpm N, beacon UUID MAJOR MINOR, tag ignition on|off, tag shock G, gone NAME, "
            + "wait SECONDS, quit";

        static string shown;

        static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != "--server" || i + 1 == args.Length)
                {
                    Console.Error.WriteLine("usage: AndroidHost [--server URL]   (then commands on standard input: " + Commands + ")");
                    return 2;
                }
                Settings.ServerAddress = args[++i];
            }
            if (string.IsNullOrEmpty(Settings.ServerAddress))
                Console.Error.WriteLine("Settings.ServerAddress is empty: the app uses the server addresses as written (give --server URL).");
            Phone.Output = Console.Out;
            SimulatedRadio.MainThread = Phone.Post;
            Phone.BluetoothChanged += SimulatedRadio.SetBluetooth;
            Phone.StartLauncherActivity(typeof(MainActivity).Assembly).GetAwaiter().GetResult();
            Settle(true);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (Console.IsInputRedirected)
                    Print("> " + line);
                if (line == "quit")
                    break;
                try
                {
                    Run(line);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException || e is IOException)
                {
                    Print("? " + e.Message + " (commands: " + Commands + ")");
                }
            }
            Environment.Exit(0);
            return 0;
        }

        static void Run(string line)
        {
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var rest = line.Substring(w[0].Length).Trim();
            string said = null;
            bool touch = false;
            switch (w[0])
            {
                case "show":
                    Settle(true);
                    return;
                case "tap":
                    said = OnScreen(s => s.Tap(rest));
                    touch = true;
                    break;
                case "type":
                    said = OnScreen(s => s.Type(rest));
                    touch = true;
                    break;
                case "toggle":
                    said = OnScreen(s => s.Toggle(rest));
                    touch = true;
                    break;
                case "select":
                    said = OnScreen(s => s.Select(int.Parse(rest)));
                    touch = true;
                    break;
                case "swipe":
                    said = OnScreen(s => s.Swipe());
                    touch = true;
                    break;
                case "menu":
                    said = OnMain(() =>
                    {
                        var menu = Screen.Menu();
                        if (menu == null)
                            return "this screen has no menu";
                        menu.IsPresented = true;
                        return null;
                    });
                    touch = true;
                    break;
                case "back":
                    said = OnMain(Back);
                    touch = true;
                    break;
                case "answer":
                    said = Phone.AnswerAlert(OnOff(w[1], "yes", "no")) ? null : "no alert is open";
                    touch = true;
                    break;
                case "action":
                    // As Android does when the action is tapped: its PendingIntent is sent.
                    var action = Phone.Notifications.Values.SelectMany(n => n.Actions).LastOrDefault(a => string.Equals(a.Title, rest, StringComparison.OrdinalIgnoreCase));
                    action?.ActionIntent.Send();
                    said = action == null ? "no notification shows the action \"" + rest + "\"" : null;
                    touch = true;
                    break;
                case "gps" when w.Length == 2:
                    Phone.SetProviderEnabled(LocationManager.GpsProvider, OnOff(w[1], "on", "off")).GetAwaiter().GetResult();
                    break;
                case "gps":
                    said = "fix to " + Fix(Number(w[1]), Number(w[2]), Number(w[3]), w.Length > 4 ? Number(w[4]) : 0, w.Length > 5 ? Number(w[5]) : 5) + " listener(s)";
                    break;
                case "network":
                    said = "fix to " + Phone.FeedLocation(Number(w[1]), Number(w[2]), 0, provider: LocationManager.NetworkProvider).GetAwaiter().GetResult() + " listener(s)";
                    break;
                case "route":
                    said = Route(rest);
                    break;
                case "activity":
                    var type = w[1] switch
                    {
                        "vehicle" => DetectedActivity.InVehicle,
                        "foot" => DetectedActivity.OnFoot,
                        "still" => DetectedActivity.Still,
                        _ => throw new FormatException("activity vehicle|foot|still"),
                    };
                    said = Phone.SendActivity(type, w.Length > 2 ? int.Parse(w[2]) : 100) ? null : "the app asked for no activity updates";
                    break;
                case "geofence":
                    if (w[1] != "exit")
                        throw new FormatException("geofence exit");
                    said = Phone.SendGeofenceTransition(Geofence.GeofenceTransitionExit) ? null : "no geofence watches for an exit";
                    break;
                case "alarm":
                    var alarm = Phone.Alarms.FirstOrDefault();
                    said = Phone.FireAlarm() ? "fired: " + alarm : "no alarm is set";
                    break;
                case "job":
                    var job = Phone.Jobs.FirstOrDefault(j => j.Id == int.Parse(w[1]));
                    said = Phone.RunJob(int.Parse(w[1])) ? "job " + job.Id + " runs in " + job.Service.ClassName
                        : "no job " + w[1] + " is scheduled (jobs: " + string.Join(", ", Phone.Jobs.Select(j => j.Id)) + ")";
                    break;
                case "motion":
                    const double g = 9.80665;
                    said = "sample to " + Phone.FeedAccelerometer((float)(Number(w[1]) * g), (float)(Number(w[2]) * g), (float)(Number(w[3]) * g)).Result + " listener(s)";
                    break;
                case "bluetooth":
                    Phone.SetBluetooth(OnOff(w[1], "on", "off"));
                    break;
                case "tag" when w.Length == 3 && w[1] == "ignition":
                    said = SimulatedRadio.SetIgnition(OnOff(w[2], "on", "off")) ? null : "no tag is known";
                    break;
                case "tag" when w.Length == 3 && w[1] == "shock":
                    said = SimulatedRadio.Shock(Number(w[2])) ? null : "no tag is known";
                    break;
                case "tag":
                    said = SimulatedRadio.AddTag(rest) ? null : "no change";
                    break;
                case "obd" when w.Length == 3 && w[1] == "rpm":
                    said = SimulatedRadio.SetRpm(Number(w[2])) ? null : "no OBD adapter is known";
                    break;
                case "obd":
                    said = SimulatedRadio.AddObd(rest) ? null : "no change";
                    break;
                case "beacon":
                    said = SimulatedRadio.AddBeacon(Guid.Parse(w[1]), ushort.Parse(w[2]), ushort.Parse(w[3])) ? null : "no change";
                    break;
                case "gone":
                    said = SimulatedRadio.Remove(rest) ? null : rest + " is not in range";
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(Number(w[1])));
                    break;
                default:
                    said = "? commands: " + Commands;
                    break;
            }
            if (said != null)
                Print("  " + said);
            if (!Settle(false) && touch && said == null)
                Print("  (no change)");
        }

        /// <summary>Runs the act on the main thread; what the app leaves unhandled there is printed as Android does.</summary>
        static string OnMain(Func<string> act)
        {
            try
            {
                return Phone.RunOnMainThread(act).GetAwaiter().GetResult();
            }
            catch (Exception e) when (!(e is FormatException))
            {
                Print("FATAL EXCEPTION: " + e);
                return null;
            }
        }

        /// <summary>Acts on the screen as it is drawn now.</summary>
        static string OnScreen(Func<Screen, string> act)
        {
            Phone.WaitForIdle(TimeSpan.FromSeconds(10));
            return OnMain(() => act(Screen.Draw()));
        }

        /// <summary>Android's back key: a modal page first, then the app's pages (a menu closes, a navigation pops).</summary>
        static string Back()
        {
            var main = Application.Current.MainPage;
            var modal = main.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    main.Navigation.PopModalAsync();
                return null;
            }
            // On a device an unhandled back on the first page finishes the activity, and
            // Xamarin.Forms then calls the application's OnSleep; here the activity stays and the
            // app's lifecycle sees no change.
            return main.SendBackButtonPressed() ? null : "this is the first page: back would leave the app, so it stays (quit ends)";
        }

        static int Fix(double lat, double lon, double kmh, double heading, double accuracy) =>
            Phone.FeedLocation(lat, lon, (float)(kmh / 3.6), (float)heading, (float)accuracy).GetAwaiter().GetResult();

        /// <summary>One fix a second from lines of lat,lon,kmh[,heading]; the heading, if not given, from the last point.</summary>
        static string Route(string file)
        {
            double lastLat = double.NaN, lastLon = 0, heading = 0;
            int n = 0;
            foreach (var row in File.ReadLines(file))
            {
                var f = row.Split(',');
                if (f.Length < 3 || !double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
                    continue;
                double lon = Number(f[1]), kmh = Number(f[2]);
                if (f.Length > 3)
                    heading = Number(f[3]);
                else if (!double.IsNaN(lastLat) && (lat != lastLat || lon != lastLon))
                    heading = Bearing(lastLat, lastLon, lat, lon);
                if (n++ > 0)
                    Thread.Sleep(1000);
                Fix(lat, lon, kmh, heading, 5);
                lastLat = lat;
                lastLon = lon;
            }
            return n + " fixes";
        }

        static double Bearing(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180, dl = (lon2 - lon1) * r;
            var b = Math.Atan2(Math.Sin(dl) * Math.Cos(lat2 * r), Math.Cos(lat1 * r) * Math.Sin(lat2 * r) - Math.Sin(lat1 * r) * Math.Cos(lat2 * r) * Math.Cos(dl));
            return (b / r + 360) % 360;
        }

        static double Number(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        static bool OnOff(string word, string on, string off) =>
            word == on ? true : word == off ? false : throw new FormatException(on + " or " + off + " expected");

        /// <summary>Waits until the app has done what it was doing (the screen stays the same and nothing spins,
        /// 15 s at most), then prints the screen if it changed since last printed, or always; true if printed.</summary>
        static bool Settle(bool always)
        {
            var end = DateTime.UtcNow.AddSeconds(15);
            var screen = Draw();
            while (DateTime.UtcNow < end)
            {
                Thread.Sleep(200);
                var next = Draw();
                var same = next.Text == screen.Text;
                screen = next;
                if (same && !next.Busy)
                    break;
            }
            var text = screen.Text;
            if (!always && text == shown)
                return false;
            shown = text;
            Print(text);
            return true;
        }

        static Screen Draw()
        {
            Phone.WaitForIdle(TimeSpan.FromSeconds(10));
            return Phone.RunOnMainThread(Screen.Draw).GetAwaiter().GetResult();
        }

        static void Print(string text)
        {
            lock (Phone.Output)
                Phone.Output.WriteLine(text);
        }
    }
}
