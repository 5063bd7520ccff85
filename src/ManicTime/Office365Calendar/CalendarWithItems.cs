/*
 * Pairs a calendar's data with the events read for it.
 */
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public record CalendarWithItems(Office365CalendarData CalendarData, CalendarItem[] Items);
