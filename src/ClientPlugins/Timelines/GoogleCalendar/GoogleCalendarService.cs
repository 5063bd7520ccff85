/*
 * Signs in through Google's OAuth broker and stores each token in a FileDataStore placed in the
 * given folder. It then reads the Calendar REST API with bearer tokens over one HttpClient, whose
 * base address an environment variable can replace. A key must have been stored by
 * GetCredentialsAsync before GetCalendarList or GetCalendarEvents is called with it; otherwise
 * GetAccessToken throws. Each public read gets a current access token and lists the account's
 * calendars through the page-following GetItems. It then maps the wire types to the GoogleCalendar
 * model types.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Signs the user in to Google, keeping each credential under its key in the part's content folder, and reads
/// calendars and events through Google Calendar's REST API.
/// </summary>
public class GoogleCalendarService
{
    /// <summary>Environment variable that points the service at another address than Google's (a stand-in server, say).</summary>
    public const string BaseAddressSetting = "GOOGLE_CALENDAR_URL";

    private const string DefaultBaseAddress = "https://www.googleapis.com/calendar/v3/";

    /// <summary>The application's OAuth client, as registered with Google.</summary>
    private static readonly ClientSecrets Client = new()
    {
        ClientId = "00000000000-00000000000000000000000000000000.apps.googleusercontent.com",
        ClientSecret = "00000000000000000000000000000000"
    };

    private static readonly string[] Scopes = ["https://www.googleapis.com/auth/calendar.readonly"];

    /// <summary>
    /// Web defaults match property names case-insensitively, so wire names such as items,
    /// nextPageToken and backgroundColor bind to these classes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sign-in and token refresh share this one store, so a refreshed token is written back under
    /// the key it was read from.
    /// </summary>
    private readonly FileDataStore dataStore;

    /// <summary>
    /// The address is given exactly one trailing slash, so relative addresses such as
    /// users/me/calendarList are appended to its path instead of replacing the last path segment.
    /// </summary>
    private readonly HttpClient httpClient = new()
    {
        BaseAddress = new Uri((Environment.GetEnvironmentVariable(BaseAddressSetting) ?? DefaultBaseAddress).TrimEnd('/') + "/")
    };

    public GoogleCalendarService(string contentDir)
    {
        // With fullPath set, contentDir is used as the folder itself rather than being placed
        // under the user's application-data folder.
        dataStore = new FileDataStore(contentDir, fullPath: true);
    }

    /// <summary>Signs in in the browser and keeps the credential under the login hint.</summary>
    public Task<UserCredential> GetCredentialsAsync(string loginHint, CancellationToken token)
    {
        // The login hint is also the store key. A token already stored under it is reused;
        // otherwise the browser sign-in is started.
        return GoogleWebAuthorizationBroker.AuthorizeAsync(Client, Scopes, loginHint, token, dataStore);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string key)
    {
        var accessToken = await GetAccessToken(key).ConfigureAwait(false);
        return (await GetItems<CalendarListEntry>(accessToken, "users/me/calendarList").ConfigureAwait(false))
            .Select(c => new GoogleCalendarListItem { Id = c.Id, Title = c.Summary, Color = Color(c) })
            .ToArray();
    }

    /// <summary>The account's calendars among those asked for, each with its events of the range (recurring ones as single events).</summary>
    public async Task<GoogleCalendarWithEvents[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        var accessToken = await GetAccessToken(timelineKey).ConfigureAwait(false);
        var calendars = await GetItems<CalendarListEntry>(accessToken, "users/me/calendarList").ConfigureAwait(false);
        // Both ends are converted to UTC and sent with a Z suffix; for example, a local 09:00 in a
        // UTC+2 zone goes out as 07:00:00Z. singleEvents asks for each occurrence of a recurring
        // event separately.
        var range = string.Create(CultureInfo.InvariantCulture,
            $"timeMin={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&timeMax={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&singleEvents=true&orderBy=startTime");

        var result = new List<GoogleCalendarWithEvents>();
        // Requested ids that are not in the account's list are skipped. The result follows the
        // account's list order, not the order of calendarIds.
        foreach (var calendar in calendars.Where(c => calendarIds.Contains(c.Id)))
        {
            // The id is escaped because calendar ids can contain characters such as '@' or '#'
            // that would otherwise break the path.
            var events = await GetItems<EventEntry>(accessToken, $"calendars/{Uri.EscapeDataString(calendar.Id)}/events?{range}").ConfigureAwait(false);
            result.Add(new GoogleCalendarWithEvents
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = Color(calendar),
                CalendarEvents = events.Select(e => new GoogleCalendarEvent
                {
                    Id = e.Id,
                    Summary = e.Summary,
                    Location = e.Location,
                    Description = e.Description,
                    IsAllDay = e.Start.Date != null,
                    StartTime = e.Start.ToLocalTime(),
                    EndTime = e.End.ToLocalTime()
                }).ToArray()
            });
        }
        return result.ToArray();
    }

    /// <summary>The stored credential's access token, refreshed with Google when it has run out.</summary>
    private async Task<string> GetAccessToken(string key)
    {
        // A key with no stored token fails here with an InvalidOperationException that names the
        // key.
        var token = await dataStore.GetAsync<Google.Apis.Auth.OAuth2.Responses.TokenResponse>(key).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"No Google account is signed in for {key}.");
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = Client,
            Scopes = Scopes,
            DataStore = dataStore
        });
        // The flow is built with the same client, scopes and store, which lets the credential
        // refresh an expired token and save the new one.
        return await new UserCredential(flow, key, token).GetAccessTokenForRequestAsync().ConfigureAwait(false);
    }

    /// <summary>The items of a collection, following its page tokens.</summary>
    private async Task<List<T>> GetItems<T>(string accessToken, string address)
    {
        var items = new List<T>();
        string? pageToken = null;
        do
        {
            // "&" is used when the address already has a query string, as the events address does;
            // otherwise "?" starts one, as for calendarList.
            var separator = address.Contains('?') ? "&" : "?";
            using var request = new HttpRequestMessage(HttpMethod.Get,
                pageToken == null ? address : $"{address}{separator}pageToken={Uri.EscapeDataString(pageToken)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new HttpRequestException($"Google Calendar answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
            }
            var page = (await response.Content.ReadFromJsonAsync<Page<T>>(JsonOptions).ConfigureAwait(false))!;
            items.AddRange(page.Items);
            // A page without a next token ends the loop; a page without items adds nothing, since
            // Items defaults to an empty array.
            pageToken = page.NextPageToken;
        } while (pageToken != null);
        return items;
    }

    /// <summary>
    /// A calendar without a background colour gets a fixed default colour.
    /// </summary>
    private static int Color(CalendarListEntry calendar) =>
        string.IsNullOrEmpty(calendar.BackgroundColor) ? ColorHelper.RgbValuesToColor(0, 191, 0) : ColorHelper.ToRgb(calendar.BackgroundColor);

    private class Page<T>
    {
        public T[] Items { get; set; } = [];

        public string? NextPageToken { get; set; }
    }

    private class CalendarListEntry
    {
        public string Id { get; set; } = "";

        public string Summary { get; set; } = "";

        public string? BackgroundColor { get; set; }
    }

    private class EventEntry
    {
        public string Id { get; set; } = "";

        public string? Summary { get; set; }

        public string? Location { get; set; }

        public string? Description { get; set; }

        public EventTime Start { get; set; } = new();

        public EventTime End { get; set; } = new();
    }

    /// <summary>An event's time: a date for an all-day event, else a date and time with its offset.</summary>
    private class EventTime
    {
        public string? Date { get; set; }

        public DateTimeOffset? DateTime { get; set; }

        /// <summary>
        /// An all-day date parses to an Unspecified DateTime, which DateTimeOffset stores with the
        /// local offset, giving local midnight of that day. A timed event keeps its instant,
        /// expressed at the local offset.
        /// </summary>
        public DateTimeOffset ToLocalTime() =>
            Date != null
                ? new DateTimeOffset(System.DateTime.ParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
                : DateTime!.Value.ToLocalTime();
    }
}
