/*
 * Wraps one Outlook calendar folder as a checkable list item for the wizard, raising change
 * notifications so bound check boxes stay in sync.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
  private bool isChecked;
  private OutlookCalendarFolder? outlookCalendarFolder;

  public bool IsChecked
  {
    get
    {
      return isChecked;
    }
    set
    {
      // Unchanged values raise no event; the folder setter compares references the same way.
      if (isChecked == value)
        return;
      isChecked = value;
      OnPropertyChanged(nameof(IsChecked));
    }
  }

  public OutlookCalendarFolder? OutlookCalendarFolder
  {
    get { return outlookCalendarFolder; }
    set
    {
      if (outlookCalendarFolder == value)
        return;
      outlookCalendarFolder = value;
      OnPropertyChanged(nameof(OutlookCalendarFolder));
    }
  }

  protected void OnPropertyChanged(string propertyName){
    PropertyChanged(this, new(propertyName));
  }

  /// <summary>
  /// Starts with an empty handler, so OnPropertyChanged can invoke it without a null check even
  /// when nothing is subscribed.
  /// </summary>
  public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
