/*
 * Drives the single page of the wizard that creates or edits an Outlook calendar timeline. When
 * the view loads, the calendar folders are read into checkable items, and when
 * State.EditedTimeline is set, the checks and fields are filled from that timeline. When the user
 * moves on, CanMoveToNextPage runs Next, which repairs the update interval and calls Test. Test
 * copies the form into a new or the edited OutlookCalendarTimeline, runs a trial event fetch for
 * today and then adds or updates the timeline in State. On failure the page stays open and the
 * connection status is shown.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using System.ComponentModel;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
  private readonly ITimelineFactory timelineFactory;
  private readonly ITimelineEntityFactory timelineEntityFactory;
  private readonly GlobalAppSettings globalAppSettings;
  private readonly TimeProvider timeProvider;
  /// <summary>
  /// Interval in seconds as typed text; Next replaces empty or non-numeric text with "300" before
  /// Test parses it.
  /// </summary>
  private string updateInterval = null!;
  private string? title;
  private List<OutlookCalendarModelItem>? outlookCalendars;
  private bool connectionStatusVisible;
  private Exception? error;
  private bool useCategories;

  public string UpdateInterval
  {
    get { return updateInterval; }
    set
    {
      if (updateInterval == value)
        return;

      updateInterval = value;
      OnPropertyChanged(nameof(UpdateInterval));
    }
  }

  public string? Title
  {
    get { return title; }
    set
    {
      if (title == value)
        return;

      title = value;
      OnPropertyChanged(nameof(Title));
    }
  }

  public List<OutlookCalendarModelItem>? OutlookCalendars
  {
    get { return outlookCalendars; }
    set
    {
      if (outlookCalendars == value)
        return;

      outlookCalendars = value;
      OnPropertyChanged(nameof(OutlookCalendars));
    }
  }

  public Exception? Error
  {
    get { return error; }
    set
    {
      if (error == value)
        return;

      error = value;
      OnPropertyChanged(nameof(Error));
    }
  }

  public bool ConnectionStatusVisible
  {
    get { return connectionStatusVisible; }
    set
    {
      if (connectionStatusVisible == value)
        return;

      connectionStatusVisible = value;
      OnPropertyChanged(nameof(ConnectionStatusVisible));
    }
  }

  /// <summary>
  /// Derived from OutlookCalendars with no notification of its own, so OnViewLoaded raises it once
  /// the list is filled.
  /// </summary>
  public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

  public bool UseCategories
  {
    get { return useCategories; }
    set
    {
      if (useCategories == value)
        return;

      useCategories = value;
      OnPropertyChanged(nameof(UseCategories));
    }
  }

  public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
    ITimelineEntityFactory timelineEntityFactory,
    GlobalAppSettings globalAppSettings,
    TimeProvider timeProvider) {
    this.timelineFactory = timelineFactory;
    this.timelineEntityFactory = timelineEntityFactory;
    this.globalAppSettings = globalAppSettings;
    this.timeProvider = timeProvider;

    Name = Translation.Current["TimelineOutlookCalendar"];
    Title = Translation.Current["TimelineOutlookCalendar"];
    UpdateInterval = "300";

    HelpTopic = WebTopics.HelpAddOutlookTimeline;

    UseCategories = true;
  }

  public override void OnViewLoaded(bool isReloaded) {
    base.OnViewLoaded(isReloaded);

    try {
      var allCalendars = OutlookCalendarImporter.GetAllCalendarFolders();

      OutlookCalendars = allCalendars.Select(d => new OutlookCalendarModelItem {OutlookCalendarFolder = d}).ToList();
    } catch (Exception e) {
      ViewHelper.ShowError(WindowHost, e);

      OnCloseRequested(MessageButtons.Cancel);

      return;
    }

    // With a single calendar there is nothing to choose, so it is preselected.
    if (OutlookCalendars.Count == 1)
      OutlookCalendars[0].IsChecked = true;

    if (State.EditedTimeline != null) {
      // Checks each listed folder whose Id is stored on the edited timeline; stored ids with no
      // matching folder are ignored.
      OutlookCalendars.Where(s => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(c => c.OutlookCalendarId == s.OutlookCalendarFolder.Id)).Each(d => d.IsChecked = true);

      Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
        ? Translation.Current["TimelineOutlookCalendar"]
        : State.EditedTimeline.DisplayName;
      // A stored interval of 300 seconds appears as "300".
      UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
      UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
    }

    OnPropertyChanged(nameof(MultipleCalendars));
  }

  /// <summary>
  /// Next runs on a pool thread, but it marshals its work to the UI dispatcher because it reads and
  /// sets bound properties.
  /// </summary>
  public override Task<bool> CanMoveToNextPage() => Task.Run(Next);

  private int CalculateDefaultColor(string? id) {
    if (State.EditedTimeline != null) {
      // An edited timeline keeps each calendar's stored color; SingleOrDefault throws when an id
      // is stored twice, and Test's catch turns that into Error.
      var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(c => c.OutlookCalendarId == id);
      if (calendar != null)
        return calendar.Color;
    }

    // Calendars not stored before get the fixed RGB default (11, 64, 140).
    return ColorHelper.RgbValuesToColor(11, 64, 140);
  }

  private bool Test() {
    try {
      var selectedFolders = (from d in OutlookCalendars!
          where d.IsChecked
          select new OutlookCalendar {
            Name = d.OutlookCalendarFolder!.Name,
            OutlookCalendarId = d.OutlookCalendarFolder.Id,
            Color = CalculateDefaultColor(d.OutlookCalendarFolder.Id),
          })
        .ToList();

      // With nothing checked the method fails without setting Error, so only the connection status
      // shows.
      if (selectedFolders.Count == 0)
        return false;

      OutlookCalendarTimeline timeline;
      // A new timeline comes from the factory under the plugin's type name; in edit mode the
      // existing instance is changed in place.
      if (State.EditedTimeline == null) {
        timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
        timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
      } else {
        timeline = (OutlookCalendarTimeline)State.EditedTimeline;
      }

      timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["TimelineOutlookCalendar"];

      // Next has already replaced unparsable text, so "abc" arrives here as "300" and gives a
      // five-minute interval.
      timeline.UpdateInterval = TimeSpan.FromSeconds(!string.IsNullOrEmpty(UpdateInterval) ? int.Parse(UpdateInterval) : 300);

      timeline.OutlookCalendars = selectedFolders;
      timeline.UseCategories = UseCategories;
      timeline.SourceAddress = "";

      // A trial fetch of events from today's local midnight to the next one, using the configured
      // day start shift, stops the save when the read fails; its result is not kept and any
      // exception ends up in Error.
      var localDateTimeToday = timeProvider.GetLocalDateTimeToday();

      OutlookCalendarImporter.GetEvents(selectedFolders, UseCategories, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), localDateTimeToday, localDateTimeToday.AddDays(1), globalAppSettings.GetSnapshot().GetDayStartShift());

      // The timeline is added or updated only after the trial fetch has succeeded.
      if (State.EditedTimeline == null) {
        State.AddTimeline(timeline);
      } else {
        State.UpdateTimeline(timeline);
      }
    } catch (Exception ex) {
      Error = ex;
      return false;
    }

    return true;
  }

  /// <summary>
  /// This page is the only one, so finishing depends solely on CanMoveToNextPage.
  /// </summary>
  public override WizardModel<TimelineEditorWizardState>? GetNextPage() => null;

  public override bool IsLastPage => true;

  private bool Next() {
    return Application.Current.Dispatcher.Invoke(() => {
      if (String.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int _))
        UpdateInterval = "300";

      // Failure keeps the wizard on this page and shows the connection status, which can then
      // display Error.
      if (!Test()) {
        ConnectionStatusVisible = true;

        return false;
      }

      return true;
    });
  }
}
