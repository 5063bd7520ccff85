namespace ManicTime.GoogleCalendar;

/// <summary>
/// A calendar with its events of a time range.
/// </summary>
public class GoogleCalendarWithEvents
{
    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>0xRRGGBB.</summary>
    public int Color { get; set; }

    public GoogleCalendarEvent[] CalendarEvents { get; set; } = [];
}

public class GoogleCalendarEvent
{
    public string Id { get; set; } = "";

    public string? Summary { get; set; }

    public string? Location { get; set; }

    public string? Description { get; set; }

    /// <summary>An all-day event's start and end are its first day's and the day after its last day's midnight.</summary>
    public bool IsAllDay { get; set; }

    /// <summary>In the local time zone.</summary>
    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }
}
