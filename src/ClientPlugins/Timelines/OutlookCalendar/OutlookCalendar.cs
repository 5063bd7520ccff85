/*
 * Holds one selected calendar to store on a timeline: its display name, a color value and its
 * calendar id.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
  public string Name { get; set; } = null!;

  public int Color { get; set; }

  public string OutlookCalendarId { get; set; } = null!;
}
