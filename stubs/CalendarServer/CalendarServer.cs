// Stand-in of the calendar web services: Microsoft Graph's and Google Calendar's calendar routes on loopback, over the calendars and events of a JSON data file.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    private readonly JsonNode _data;
    private readonly int _pageSize;
    private readonly HttpListener _listener = new();

    public CalendarServer(string dataFile, int port, int pageSize = 10)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        _pageSize = pageSize;
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
    }

    public string BaseAddress { get; }

    /// <summary>Where Microsoft Graph's v1.0 routes are served.</summary>
    public string GraphAddress => BaseAddress + "v1.0/";

    /// <summary>Where Google Calendar's v3 routes are served.</summary>
    public string GoogleAddress => BaseAddress + "calendar/v3/";

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        });
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var (status, body) = request.Url!.AbsolutePath.StartsWith("/v1.0/", StringComparison.Ordinal) ? Graph(request)
            : request.Url.AbsolutePath.StartsWith("/calendar/v3/", StringComparison.Ordinal) ? Google(request)
            : (404, Error("NotFound", "No such route."));
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, JsonNode) Graph(HttpListenerRequest request)
    {
        var office365 = _data["office365"]!;
        // Any header other than exactly Bearer plus the data file's token gets 401 here, with no
        // expiry; Microsoft Graph instead validates a signed access token.
        if (request.Headers["Authorization"] != "Bearer " + (string?)office365["token"])
            return (401, Error("InvalidAuthenticationToken", "Access token is missing or invalid."));

        var path = request.Url!.AbsolutePath["/v1.0/".Length..].Split('/').Select(Uri.UnescapeDataString).ToArray();
        var calendars = office365["calendars"]!.AsArray();
        switch (path)
        {
            case ["me", "mailboxSettings", "timeZone"]:
                return (200, new JsonObject { ["value"] = (string?)office365["timeZone"] ?? "UTC" });
            case ["me", "calendars"]:
                return (200, Page(request, calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = (string?)c!["id"],
                    ["name"] = (string?)c["name"],
                    ["hexColor"] = (string?)c["hexColor"] ?? "",
                    ["isDefaultCalendar"] = (bool?)c["isDefaultCalendar"] ?? false
                }).ToList()));
            case ["me", "calendars", var id, "calendarView"]:
                var calendar = calendars.FirstOrDefault(c => (string?)c!["id"] == id);
                if (calendar == null)
                    return (404, Error("ErrorItemNotFound", "The specified object was not found in the store."));
                if (!TryParseTime(request.QueryString["startDateTime"], out var from) || !TryParseTime(request.QueryString["endDateTime"], out var to))
                    return (400, Error("ErrorInvalidParameter", "startDateTime and endDateTime are required."));
                // Events come back as stored, with no recurrence expansion, whereas Microsoft
                // Graph's calendarView returns each occurrence of a recurring series that falls in
                // the range.
                return (200, Page(request, EventsBetween(calendar, from, to)
                    .Select(GraphEvent)
                    .ToList()));
            default:
                return (404, Error("NotFound", "No such route."));
        }
    }

    private (int, JsonNode) Google(HttpListenerRequest request)
    {
        var google = _data["google"]!;
        if (request.Headers["Authorization"] != "Bearer " + (string?)google["token"])
            return (401, GoogleError(401, "Request had invalid authentication credentials."));

        var path = request.Url!.AbsolutePath["/calendar/v3/".Length..].Split('/').Select(Uri.UnescapeDataString).ToArray();
        var calendars = google["calendars"]!.AsArray();
        switch (path)
        {
            case ["users", "me", "calendarList"]:
                return (200, GooglePage(request, calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = (string?)c!["id"],
                    ["summary"] = (string?)c["summary"],
                    ["backgroundColor"] = (string?)c["backgroundColor"]
                }).ToList()));
            case ["calendars", var id, "events"]:
                var calendar = calendars.FirstOrDefault(c => (string?)c!["id"] == id);
                if (calendar == null)
                    return (404, GoogleError(404, "Not Found"));
                // Google Calendar treats timeMin and timeMax as optional filters, but this stub
                // answers 400 when either is missing or can't be parsed.
                if (!TryParseTime(request.QueryString["timeMin"], out var from) || !TryParseTime(request.QueryString["timeMax"], out var to))
                    return (400, GoogleError(400, "timeMin and timeMax are required."));
                return (200, GooglePage(request, EventsBetween(calendar, from, to)
                    .Select(GoogleEvent)
                    .ToList()));
            default:
                return (404, GoogleError(404, "Not Found"));
        }
    }

    private static JsonNode GoogleEvent(JsonNode? e) => new JsonObject
    {
        ["id"] = (string?)e!["id"],
        ["summary"] = (string?)e["summary"],
        ["location"] = (string?)e["location"],
        ["description"] = (string?)e["description"],
        ["start"] = GoogleTime(e, "start"),
        ["end"] = GoogleTime(e, "end")
    };

    private static JsonNode GoogleTime(JsonNode e, string name) =>
        (bool?)e["isAllDay"] == true
            ? new JsonObject { ["date"] = (string?)e[name] }
            : new JsonObject { ["dateTime"] = ParseTime((string)e[name]!).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) };

    /// <summary>One page of the items (maxResults of them, the server's page size by default) with the token of the next.</summary>
    private JsonNode GooglePage(HttpListenerRequest request, List<JsonNode> items)
    {
        var size = int.TryParse(request.QueryString["maxResults"], out var m) ? m : _pageSize;
        // The token here is a plain item offset, and one that isn't an integer restarts at the
        // first item; Google's tokens are opaque and a bad one is refused.
        var skip = int.TryParse(request.QueryString["pageToken"], out var s) ? s : 0;
        var page = new JsonObject { ["items"] = new JsonArray(items.Skip(skip).Take(size).ToArray()) };
        if (skip + size < items.Count)
            page["nextPageToken"] = (skip + size).ToString(CultureInfo.InvariantCulture);
        return page;
    }

    private static JsonNode GoogleError(int code, string message) =>
        new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static JsonNode GraphEvent(JsonNode? e) => new JsonObject
    {
        ["id"] = (string?)e!["id"],
        ["subject"] = (string?)e["subject"],
        ["location"] = new JsonObject { ["displayName"] = (string?)e["location"] ?? "" },
        ["categories"] = new JsonArray((e["categories"]?.AsArray() ?? []).Select(c => (JsonNode?)(string?)c).ToArray()),
        ["isAllDay"] = (bool?)e["isAllDay"] ?? false,
        ["start"] = GraphTime(Start(e)),
        ["end"] = GraphTime(End(e))
    };

    /// <summary>
    /// Times always go out in UTC here; Microsoft Graph returns them in the zone named by a Prefer:
    /// outlook.timezone request header when one is sent, which this stub ignores.
    /// </summary>
    private static JsonNode GraphTime(DateTime utc) =>
        new JsonObject { ["dateTime"] = utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC" };

    /// <summary>The calendar's events that overlap the range, earliest first.</summary>
    private static IEnumerable<JsonNode> EventsBetween(JsonNode calendar, DateTime from, DateTime to) =>
        calendar["events"]!.AsArray().Select(e => e!).Where(e => Start(e) < to && End(e) > from).OrderBy(Start);

    /// <summary>An event's start in UTC; an all-day event's date counts from midnight.</summary>
    private static DateTime Start(JsonNode e) => ParseTime((string)e["start"]!);

    private static DateTime End(JsonNode e) => ParseTime((string)e["end"]!);

    private static DateTime ParseTime(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static bool TryParseTime(string? text, out DateTime time) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time);

    /// <summary>One page of the items ($top of them, the server's page size by default) with the link to the next.</summary>
    private JsonNode Page(HttpListenerRequest request, List<JsonNode> items)
    {
        var top = int.TryParse(request.QueryString["$top"], out var t) ? t : _pageSize;
        var skip = int.TryParse(request.QueryString["$skip"], out var s) ? s : 0;
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(top).ToArray()) };
        if (skip + top < items.Count)
        {
            var query = System.Web.HttpUtility.ParseQueryString(request.Url!.Query);
            query["$top"] = top.ToString(CultureInfo.InvariantCulture);
            query["$skip"] = (skip + top).ToString(CultureInfo.InvariantCulture);
            page["@odata.nextLink"] = $"{BaseAddress.TrimEnd('/')}{request.Url.AbsolutePath}?{query}";
        }
        return page;
    }

    private static JsonNode Error(string code, string message) =>
        new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    public void Dispose() => _listener.Close();
}
