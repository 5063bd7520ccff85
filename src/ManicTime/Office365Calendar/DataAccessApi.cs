/*
 * Reads Microsoft Graph with a bearer token passed to each call, over one HttpClient whose base
 * address an environment variable can replace. Collections go through GetPages, which streams
 * items and follows the next link until Graph returns none. The mailbox time zone is a single read
 * through Get. Any non-success response becomes an HttpRequestException that carries the status
 * and the body.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads calendars, their events and the mailbox time zone from Microsoft Graph's REST API.
/// </summary>
public class DataAccessApi
{
    /// <summary>Environment variable that points the API at another address than Graph's (a stand-in server, say).</summary>
    public const string BaseAddressSetting = "OFFICE365_GRAPH_URL";

    private const string DefaultBaseAddress = "https://graph.microsoft.com/v1.0/";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Exactly one trailing slash is kept so that relative addresses such as me/calendars are
    /// appended to the base path.
    /// </summary>
    private readonly HttpClient httpClient = new()
    {
        BaseAddress = new Uri((Environment.GetEnvironmentVariable(BaseAddressSetting) ?? DefaultBaseAddress).TrimEnd('/') + "/")
    };

    public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
    {
        var calendars = new List<Office365CalendarData>();
        await foreach (var calendar in this.GetPages<Office365CalendarData>(accessToken, "me/calendars").ConfigureAwait(false))
            calendars.Add(calendar);
        return calendars.ToArray();
    }

    /// <summary>The events of the calendar that overlap the range, recurring ones as single occurrences.</summary>
    public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
    {
        var range = string.Create(CultureInfo.InvariantCulture,
            $"startDateTime={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&endDateTime={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}");
        // No request is made here; the first page is fetched only when enumeration starts.
        return this.GetPages<CalendarItem>(accessToken, $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?{range}");
    }

    public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
    {
        // This endpoint returns a single-value object, and ValueResponse reads its value property.
        var setting = await this.Get<ValueResponse<string>>(accessToken, "me/mailboxSettings/timeZone").ConfigureAwait(false);
        return new Office365TimeZone { TimeZone = setting.Value };
    }

    /// <summary>The items of a collection, following its next links page by page.</summary>
    private async IAsyncEnumerable<T> GetPages<T>(string accessToken, string address, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Later addresses are absolute next links. HttpClient sends an absolute address as it is
        // and ignores BaseAddress for it.
        for (var next = address; next != null;)
        {
            // A token passed through WithCancellation reaches this parameter because of the
            // EnumeratorCancellation attribute.
            var page = await this.Get<CollectionResponse<T>>(accessToken, next, cancellationToken).ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;
            next = page.NextLink;
        }
    }

    private async Task<T> Get<T>(string accessToken, string address, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await this.httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new HttpRequestException($"Microsoft Graph answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
        }
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false))!;
    }

    private class CollectionResponse<T>
    {
        public T[] Value { get; set; } = [];

        /// <summary>
        /// An explicit name is needed because this wire name cannot come from the camel-case naming
        /// policy.
        /// </summary>
        [JsonPropertyName("@odata.nextLink")]
        public string? NextLink { get; set; }
    }

    private class ValueResponse<T>
    {
        public T Value { get; set; } = default!;
    }
}
