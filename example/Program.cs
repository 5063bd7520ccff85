/*
 * Command-line entry point that takes an optional --data DIR pair out of the arguments and picks a
 * command by its name and exact argument count. Each command runs against a new PluginHost that is
 * disposed when the command returns. track rereads a desktop XML file every second until Ctrl+C
 * and prints a window's line only when it changed. day and fetch load a timeline file and print
 * its activities or an error. The exit code is 0 on success, 1 on a reported error and 2 after the
 * usage text.
 */
using System.Xml.Linq;
using Host;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Example;

public static class Program
{
    private const string Usage = """
        usage: Example track DESKTOP.xml [--data DIR]
               Example day TIMELINE.json DATE [--data DIR]
               Example fetch TIMELINE.json FROM TO [--data DIR]
        dates as yyyy-MM-dd
        """;

    public static int Main(string[] args)
    {
        var arguments = args.ToList();
        // Only the first --data is taken. When it is the last argument and has no value, it stays
        // in the list, and the count checks that follow decide what happens.
        var dataIndex = arguments.IndexOf("--data");
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PluginHost");
        if (dataIndex >= 0 && dataIndex + 1 < arguments.Count)
        {
            dataDir = Path.GetFullPath(arguments[dataIndex + 1]);
            arguments.RemoveRange(dataIndex, 2);
        }

        if (arguments.Count == 2 && arguments[0] == "track")
        {
            using var host = new PluginHost(dataDir);
            Track(host, arguments[1]);
            return 0;
        }

        if (arguments.Count == 3 && arguments[0] == "day")
        {
            using var host = new PluginHost(dataDir);
            var (activities, error) = TimelineCommands.Day(host, TimelineCommands.LoadTimeline(host, arguments[1]), TimelineCommands.ParseDate(arguments[2]));
            Print(activities, error);
            return error == null ? 0 : 1;
        }

        if (arguments.Count == 4 && arguments[0] == "fetch")
        {
            using var host = new PluginHost(dataDir);
            var timeline = TimelineCommands.LoadTimeline(host, arguments[1]);
            try
            {
                // ToArray runs the lazy fetch inside the try, so errors the fetcher throws while
                // enumerating are caught and printed here.
                Print(TimelineCommands.Fetch(host, timeline, TimelineCommands.ParseDate(arguments[2]), TimelineCommands.ParseDate(arguments[3])).ToArray(), null);
                return 0;
            }
            catch (Exception exception)
            {
                Print([], exception);
                return 1;
            }
        }

        Console.Error.WriteLine(Usage);
        return 2;
    }

    private static void Track(PluginHost host, string desktopFile)
    {
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive, so the loop ends normally and the
            // using blocks dispose the host.
            e.Cancel = true;
            stop.Set();
        };

        var shown = new Dictionary<nint, string>();
        do
        {
            Desktop.Load(desktopFile);
            foreach (var window in Desktop.Windows)
            {
                var line = Describe(host, window);
                var handle = Desktop.Handle(window);
                // For a handle not seen before, GetValueOrDefault gives null and the line is
                // printed. After that, the line is printed only when the window's description
                // changes. Handles that disappear from the file stay in the dictionary.
                if (shown.GetValueOrDefault(handle) != line)
                    Console.WriteLine(line);
                shown[handle] = line;
            }
        } while (!stop.Wait(TimeSpan.FromSeconds(1)));
    }

    private static void Print(IReadOnlyCollection<Finkit.ManicTime.Plugins.Activities.Activity> activities, Exception? error)
    {
        foreach (var activity in activities)
            Console.WriteLine(TimelineCommands.Describe(activity));
        // The error comes after any activities; "no activities" is printed only when there is no
        // error and nothing was returned.
        if (error != null)
            Console.WriteLine("error: " + error.Message);
        else if (activities.Count == 0)
            Console.WriteLine("no activities");
    }

    /// <summary>One line with the document and status the plug-ins give for a window of the desktop file.</summary>
    public static string Describe(PluginHost host, XElement window)
    {
        var handle = Desktop.Handle(window);
        var processName = (string?)window.Attribute("Process");
        // A missing attribute casts to null. A ProcessId or Version that is present but not an
        // integer throws a FormatException.
        var processId = (int?)window.Attribute("ProcessId");
        var version = (int?)window.Attribute("Version");
        var title = (string?)window.Attribute("Title");

        var document = host.GetDocument(new ApplicationInfo
        {
            ProcessName = processName,
            ProcessId = processId,
            WindowTitle = title,
            WindowHandle = handle,
            ProductMajorPart = version
        });
        var status = host.GetStatus(new ActiveProcess
        {
            ProcessName = processName,
            ProcessId = processId,
            ProductMajorPart = version
        }, handle);

        var documentText = document == null
            ? "no document"
            : $"document [{document.DocumentType}] {document.DocumentGroupName} | {document.DocumentName}";
        return $"{handle} {processName} \"{title}\": {documentText}; status {status?.ToString() ?? "none"}";
    }
}
