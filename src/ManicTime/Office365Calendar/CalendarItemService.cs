using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public static class CalendarItemService
{
    /// <summary>
    /// The event's start and end in the given time zone, clipped to the range; null when the event lies outside it.
    /// </summary>
    public static Office365CalendarItemStartEnd? GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = ToTimeZone(item.Start, timeZone);
        var end = ToTimeZone(item.End, timeZone);
        if (end <= from || start >= to)
            return null;

        return new Office365CalendarItemStartEnd
        {
            StartTime = start < from ? from : start,
            EndTime = end > to ? to : end
        };
    }

    private static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrEmpty(time.TimeZone) ? "UTC" : time.TimeZone), timeZone);
}
