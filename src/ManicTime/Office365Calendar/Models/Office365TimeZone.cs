namespace ManicTime.Office365Calendar.Models;

/// <summary>The mailbox's time zone setting.</summary>
public class Office365TimeZone
{
    public string TimeZone { get; set; } = "UTC";
}
