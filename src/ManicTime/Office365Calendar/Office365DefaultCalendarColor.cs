namespace ManicTime.Office365Calendar;

public static class Office365DefaultCalendarColor
{
    /// <summary>The colour (ARGB) of a calendar that has none of its own.</summary>
    public static int Get() => unchecked((int)0xFF0078D4);
}
