/*
 * Reads Office 365 calendars, calendar items and the calendar time-zone setting through
 * DataAccessApi, passing the access token held in the shared Office365Credentials. Every public
 * method except GetCalendarViewModelItems calls RefreshCredentials before reading that token;
 * GetCalendarViewModelItems reaches it through GetCalendars. RefreshCredentials re-authenticates
 * when the token expires within ten minutes. When a timeline is supplied and a refresh happened,
 * the new token details are copied onto the timeline and persisted through TimelinesMessageClient.
 */
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Office365TimeZone = ManicTime.Office365Calendar.Models.Office365TimeZone;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Service that checks whether authentication token is already created for current user, gets or creates that token and uses it to access calendar data
/// </summary>
public class Office365CalendarService
{
    private readonly Office365Authentication authentication;
    /// <summary>
    /// Read for the access token after each authentication call, so its state is shared by every
    /// method here.
    /// </summary>
    private readonly Office365Credentials globCredentials;
    private readonly TimelinesMessageClient timelinesMessageClient;
    private readonly DataAccessApi dataAccessApi;
    private readonly TimeProvider timeProvider;

    public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi, TimeProvider timeProvider)
    {
        this.globCredentials = globCredentials;
        this.authentication = authentication;
        this.timelinesMessageClient = timelinesMessageClient;
        this.dataAccessApi = dataAccessApi;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Credentials are refreshed once, before the first calendar, so every calendar in one
    /// enumeration uses the same token.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
    {
        await this.RefreshCredentials(timeline).ConfigureAwait(false);

        var calendar = await this.dataAccessApi.GetCalendars(this.globCredentials.AccessToken).ConfigureAwait(false);
        var selectedCalendarIds = timeline?.SelectedCalendars;

        // With no timeline, or a timeline with no selected ids, only calendars flagged IsDefault
        // are used. Otherwise selected ids that the API did not return are dropped.
        var calendarList = EnumerableHelper.IsNullOrEmpty(selectedCalendarIds)
            ? calendar.Where(x => x.IsDefault).ToList()
            : calendar.Where(x => selectedCalendarIds!.Contains(x.Id)).ToList();
        
        foreach (var cal in calendarList)
        {
            // All items of one calendar are collected before its result is yielded, so each
            // CalendarWithItems carries a complete array.
            var items = await GetCalendarItemsAsync(cal.Id, from, to)
                .ToArrayAsync();

            yield return new CalendarWithItems(cal, items);
        }

        async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime rangeStart, DateTime rangeEnd)
        {
            await foreach (var item in this.dataAccessApi.GetCalendarItemsForCalendar(this.globCredentials.AccessToken, calendarId, rangeStart, rangeEnd).ConfigureAwait(false))
                yield return item;
        }
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await this.RefreshCredentials(timeline).ConfigureAwait(false);

        var calendars = await this.dataAccessApi.GetCalendars(this.globCredentials.AccessToken).ConfigureAwait(false);
        return calendars;
    }

    /// <summary>
    /// No timeline is passed, so a refreshed token is not saved to any timeline. An empty calendar
    /// color falls back to the default calendar color.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await this.GetCalendars().ConfigureAwait(false);
        return calendars.Select(x => new Office365CalendarViewModelItem
        {
            Id = x.Id, Name = x.Name, IsChecked = false, CalendarColor = ClientColorHelper.FromArgb(x.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(x.Color))
        }).ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await this.RefreshCredentials(timeline).ConfigureAwait(false);
        var timeZone = await dataAccessApi.GetCalendarTimeZoneSetting(this.globCredentials.AccessToken).ConfigureAwait(false);
        return timeZone;
    }
    
    /// <summary>
    /// A refresh happens when ValidUntilUtc is earlier than now plus ten minutes. For example, a
    /// token valid until 12:05 is refreshed at 12:00, because 12:05 is earlier than 12:10.
    /// </summary>
    private async Task RefreshCredentials(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        //if refresh needed close to 10 minutes 
        var offset = TimeSpan.FromMinutes(10);
        //if has token and credentials are valid, use globCredentials
        if (this.globCredentials.ValidUntilUtc < this.timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Add(offset))
        {
            //if no credentials, only then authenticate
            if (this.globCredentials.SerializedTokenCache == null)
                await this.authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            else
                await this.authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

            // Credentials are written back only when the caller supplied the timeline that owns
            // them.
            if (timeline != null)
                this.SaveCredentials(timeline);
        }
    }

    private void SaveCredentials(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = this.globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.globCredentials.ValidUntilUtc);
        // The token cache is asserted non-null here and converted element by element into an int
        // array.
        timeline.SerializedTokenCache = this.globCredentials.SerializedTokenCache!.Select(x => (int)x).ToArray();
        timeline.SerializedTokenCacheFormat = this.globCredentials.SerializedTokenCacheFormat;
        // Blocks on the save task until it completes.
        var updatedTimeline = this.timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        // Keeps the timeline's Timestamp equal to the one returned by SaveTimeline, so the next
        // save sends the latest value.
        timeline.Timestamp = updatedTimeline.Timestamp;
    }
}
