using Example;
using Host;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

/// <summary>The plug-ins, loaded once per test run as the example loads them (the socket part listens on a fixed port).</summary>
public static class TestHost
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("plugin-tests").FullName;

    /// <summary>Stands for the user's application data folder (XDG_CONFIG_HOME here).</summary>
    public static string AppData { get; } = Path.Combine(Root, "config");

    /// <summary>The repository's folder, where the stand-ins' data files are.</summary>
    public static string RepositoryDir { get; } = FindRepositoryDir(AppContext.BaseDirectory);

    /// <summary>The calendar web services stand-in over stubs/calendars.json, two items a page so that paging is followed.</summary>
    public static CalendarServer.CalendarServer Calendars { get; } = StartCalendars();

    private static readonly Lazy<PluginHost> LazyHost = new(() =>
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable(ManicTime.Office365Calendar.DataAccessApi.BaseAddressSetting, Calendars.GraphAddress);
        Environment.SetEnvironmentVariable(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarService.BaseAddressSetting, Calendars.GoogleAddress);
        return new PluginHost(Path.Combine(Root, "data"));
    });

    public static PluginHost Host => LazyHost.Value;

    private static string FindRepositoryDir(string dir) =>
        File.Exists(Path.Combine(dir, "Plugins.csproj")) ? dir : FindRepositoryDir(Path.GetDirectoryName(dir)!);

    private static CalendarServer.CalendarServer StartCalendars()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new CalendarServer.CalendarServer(Path.Combine(RepositoryDir, "stubs", "calendars.json"), port, pageSize: 2);
        server.Start();
        return server;
    }

    /// <summary>Puts these windows on the stand-in's screen (tests that do so share the "Desktop" collection).</summary>
    public static void LoadDesktop(string windowsXml)
    {
        var path = Path.Combine(Root, "desktop.xml");
        File.WriteAllText(path, $"<Desktop>{windowsXml}</Desktop>");
        Desktop.Load(path);
    }

    public static DocumentInfo? Document(string process, string title, int? version = null, int processId = 1, nint handle = 1) =>
        Host.GetDocument(new ApplicationInfo
        {
            ProcessName = process,
            ProcessId = processId,
            WindowTitle = title,
            WindowHandle = handle,
            ProductMajorPart = version
        });

    public static ApplicationStatus? Status(string process, int? version = null, int processId = 1, nint handle = 1) =>
        Host.GetStatus(new ActiveProcess { ProcessName = process, ProcessId = processId, ProductMajorPart = version }, handle);
}
