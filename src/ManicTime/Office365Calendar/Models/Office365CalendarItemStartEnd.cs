/*
 * Holds an item's start and end as two DateTime values without a time zone.
 */
namespace ManicTime.Office365Calendar.Models;

public class Office365CalendarItemStartEnd
{
    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }
}
