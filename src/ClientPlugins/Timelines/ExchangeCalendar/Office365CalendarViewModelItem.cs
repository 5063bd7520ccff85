using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// A calendar in the wizard's list, checked when its events are to be shown.
/// </summary>
public class Office365CalendarViewModelItem : INotifyPropertyChanged
{
    private bool isChecked;

    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public Color CalendarColor { get; set; }

    public bool IsChecked
    {
        get => this.isChecked;
        set
        {
            if (this.isChecked == value) return;
            this.isChecked = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
