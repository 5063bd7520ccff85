namespace ManicTime.Office365Calendar.Models;

public class CalendarItem
{
    public string Id { get; set; } = "";

    public string? Subject { get; set; }

    public Location? Location { get; set; }

    public List<string>? Categories { get; set; }

    public bool IsAllDay { get; set; }

    public DateTimeTimeZone Start { get; set; } = new();

    public DateTimeTimeZone End { get; set; } = new();
}

public class Location
{
    public string? DisplayName { get; set; }
}

/// <summary>A time as the calendar gives it: a clock time and the time zone it is in.</summary>
public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }

    public string? TimeZone { get; set; }
}
