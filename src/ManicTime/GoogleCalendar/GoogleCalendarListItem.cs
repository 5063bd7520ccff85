using System.ComponentModel;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// A calendar of the account, checked in the wizard when its events are to be shown.
/// </summary>
public class GoogleCalendarListItem : INotifyPropertyChanged
{
    private bool isChecked;

    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>0xRRGGBB.</summary>
    public int Color { get; set; }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            if (isChecked == value) return;
            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
