using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365CalendarData
{
    private string? color;

    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>"#RRGGBB", or null when the calendar has no colour of its own.</summary>
    [JsonPropertyName("hexColor")]
    public string? Color
    {
        get => this.color;
        set => this.color = string.IsNullOrEmpty(value) ? null : value;
    }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}
