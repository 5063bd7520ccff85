/*
 * Drives the wizard page that connects a calendar timeline to an Office 365 account, loads the
 * account's calendars and saves the chosen ones into a new or edited ExchangeCalendarTimeline.
 * When an existing timeline is being edited, OnViewLoaded pre-fills the fields, loads its stored
 * token into the shared credentials and starts authentication at once; otherwise authentication
 * starts from TestConnectionCommand. Authenticate refreshes the token and fills CalendarList,
 * toggling the visibility flags the view binds to. On Next, validation runs on the UI dispatcher
 * and copies title, interval, color, token data and checked calendar ids into the timeline before
 * adding or updating it in the wizard state.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory timelineFactory;
	private readonly Office365Authentication authentication;
	private readonly Office365Credentials credentials;
	private readonly Office365CalendarService calendarService;
	/// <summary>
	/// Set only in OnViewLoaded; its negation is the first argument of the silent token refresh.
	/// </summary>
	private bool editingTimeline;
	private DelegateCommand testConnectionCommand;
	private string updateInterval;
	private string title;
	private bool connectionStatusVisible;
	private bool isAuthSuccess;
	private Exception error;
	private bool noCalendarsSelectedMessageVisible;
	private string connectionErrorHelpTopic;
	private bool calendarListVisible;
	private Office365CalendarViewModelItem[] calendarList;
	/// <summary>
	/// Non-null only while Authenticate is running, which is how OnCancel tells whether there is
	/// anything to cancel.
	/// </summary>
	private CancellationTokenSource cancellationTokenSource;

	public DelegateCommand TestConnectionCommand
	{
		get { return testConnectionCommand; }
		set { testConnectionCommand = value; }
	}

	public string UpdateInterval
	{
		get { return updateInterval; }
		set
		{
			if (updateInterval == value) return;
			updateInterval = value;
			OnPropertyChanged(nameof(UpdateInterval));
		}
	}

	public string Title
	{
		get { return title; }
		set
		{
			if (title == value) return;
			title = value;
			OnPropertyChanged(nameof(Title));
		}
	}

	public bool ConnectionStatusVisible
	{
		get { return connectionStatusVisible; }
		set
		{
			if (connectionStatusVisible == value) return;
			connectionStatusVisible = value;
			OnPropertyChanged(nameof(ConnectionStatusVisible));
		}
	}

	public bool IsAuthSuccess
	{
		get { return isAuthSuccess; }
		set
		{
			if (isAuthSuccess == value) return;
			isAuthSuccess = value;
			OnPropertyChanged(nameof(IsAuthSuccess));
		}
	}

	public Exception Error
	{
		get { return error; }
		set
		{
			if (error == value) return;
			error = value;
			OnPropertyChanged(nameof(Error));
		}
	}

	public bool NoCalendarsSelectedMessageVisible
	{
		get { return noCalendarsSelectedMessageVisible; }
		set
		{
			if (noCalendarsSelectedMessageVisible == value) return;
			noCalendarsSelectedMessageVisible = value;
			OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
		}
	}

	public string ConnectionErrorHelpTopic
	{
		get { return connectionErrorHelpTopic; }
		set
		{
			if (connectionErrorHelpTopic == value) return;
			connectionErrorHelpTopic = value;
			OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
		}
	}

	public bool CalendarListVisible
	{
		get { return calendarListVisible; }
		set
		{
			if (calendarListVisible == value) return;
			calendarListVisible = value;
			OnPropertyChanged(nameof(CalendarListVisible));
		}
	}

	public Office365CalendarViewModelItem[] CalendarList
	{
		get { return calendarList; }
		set
		{
			if (calendarList == value) return;
			calendarList = value;
			OnPropertyChanged(nameof(CalendarList));
		}
	}

	public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
	{
		this.timelineFactory = timelineFactory;
		this.credentials = credentials;
		this.authentication = authentication;
		calendarService = office365CalenderService;
		Name = Translation.Current["GettingStarted_ConnectToTimeline_Exchange_DisplayName"];
		Title = Translation.Current["GettingStarted_ConnectToTimeline_Exchange_DisplayName"];
		// Interval is kept as a string of seconds; 60 is also the fallback used in Validate and
		// CheckOrCreateControlSettingsData.
		UpdateInterval = "60";
		HelpTopic = WebTopics.HelpAddExchangeTimeline;
		IsAuthSuccess = false;
		// Starts enabled; OnViewLoaded disables it for an edited timeline, and a failed
		// Authenticate re-enables it.
		TestConnectionCommand = new DelegateCommand(Authenticate)
		{
			CanExecute = true
		};
		ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
	}

	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		if (base.State.EditedTimeline != null)
		{
			Title = (!string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName))
				? base.State.EditedTimeline.DisplayName
				: Translation.Current["NewTimelineSource_DefaultName"];
			// Throws InvalidCastException if the edited timeline is not an
			// ExchangeCalendarTimeline.
			var exchangeCalendarTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
			// Invariant culture keeps the text parseable by int.Parse later, e.g. a one-hour
			// interval becomes "3600".
			UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
			if (exchangeCalendarTimeline.AccessToken != null)
			{
				// The credentials object is shared state that CheckOrCreateControlSettingsData
				// later copies back into the timeline.
				credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
			}
			editingTimeline = true;
			// Authenticate is async void, so it returns at its first await and the next line runs
			// before authentication has finished.
			Authenticate();
			TestConnectionCommand.CanExecute = false;
		}
	}

	/// <summary>
	/// Exceptions from the refresh or calendar load, including cancellation via OnCancel, land in
	/// the catch and are shown through Error instead of escaping the async void method.
	/// </summary>
	private async void Authenticate()
	{
		Error = null;
		ConnectionStatusVisible = false;
		NoCalendarsSelectedMessageVisible = false;
		try
		{
			base.IsRefreshing = true;
			base.ShowCancelButton = true;
			cancellationTokenSource = new CancellationTokenSource();
			// With ConfigureAwait(false) the rest of this method may continue off the UI thread.
			await authentication.RefreshTokenSilentlyAsync(!editingTimeline, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
			await GetCalendars().ConfigureAwait(continueOnCapturedContext: false);
			IsAuthSuccess = true;
		}
		catch (Exception ex)
		{
			Error = ex;
			ApplicationLog.WriteError(ex);
			ConnectionStatusVisible = true;
			// Routed through the dispatcher because this catch may be running on a thread-pool
			// thread after the awaits above.
			Application.Current.Dispatcher.Invoke(ChangeConnectButtonVisibility);
			IsAuthSuccess = false;
			CalendarListVisible = false;
		}
		finally
		{
			base.ShowCancelButton = false;
			base.IsRefreshing = false;
			// Clearing the field makes a later OnCancel do nothing until the next Authenticate.
			cancellationTokenSource = null;
		}
	}

	/// <summary>
	/// Task.Run keeps the caller's await asynchronous, but BackgroundValidationTask marshals
	/// Validate back to the UI thread, where it can show a message box and set bound properties.
	/// </summary>
	public override Task<bool> CanMoveToNextPage()
	{
		return Task.Run(BackgroundValidationTask);
	}

	private async Task GetCalendars()
	{
		var editedTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
		// Each call replaces the list, so earlier checkmarks are lost and only the saved ids below
		// are re-checked.
		CalendarList = await calendarService.GetCalendarViewModelItems();
		if (editedTimeline != null)
		{
			if (editedTimeline.SelectedCalendars != null)
			{
				CalendarList.Each(d =>
				{
					// Matching is by Id; a saved id with no returned calendar is dropped on save,
					// since SelectedCalendars is rebuilt from checked items.
					if (editedTimeline.SelectedCalendars.Contains(d.Id))
					{
						d.IsChecked = true;
					}
				});
			}
		}
		CalendarListVisible = true;
	}

	private int GetColor()
	{
		if (base.State.EditedTimeline != null)
		{
			return ((ExchangeCalendarTimeline)base.State.EditedTimeline).Color;
		}
		// New timelines get this fixed RGB color; edited timelines keep their stored one.
		return ColorHelper.RgbValuesToColor(0, 120, 212);
	}

	private bool CheckOrCreateControlSettingsData()
	{
		try
		{
			ExchangeCalendarTimeline exchangeTimeline;
			if (base.State.EditedTimeline == null)
			{
				exchangeTimeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
				exchangeTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
			}
			else
			{
				exchangeTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
			}
			exchangeTimeline.DisplayName = (!string.IsNullOrEmpty(Title)) ? Title : Translation.Current["NewTimelineSource_DefaultName"];
			// Empty text means 60 seconds; otherwise the text is whole seconds, e.g. "300" gives
			// five minutes, and bad text throws into the catch below.
			exchangeTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
			exchangeTimeline.Color = GetColor();
			((ConcurrentDictionary<string, object>)exchangeTimeline.Properties).TryRemove("serializedTokenCacheFormat", out var _);
			((ConcurrentDictionary<string, object>)exchangeTimeline.Properties).TryRemove("validUntilUtc", out var _);
			// Token data comes from the shared credentials as they stand after Authenticate.
			exchangeTimeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
			exchangeTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
			exchangeTimeline.AccessToken = credentials.AccessToken;
			if (credentials.SerializedTokenCache != null)
			{
				// Each byte of the cache is widened to an int.
				exchangeTimeline.SerializedTokenCache = credentials.SerializedTokenCache.Select((byte d) => (int)d).ToArray();
			}
			exchangeTimeline.SourceAddress = "";
			// If Authenticate never succeeded, CalendarList is null, Where throws, and the catch
			// returns false with Error set.
			Office365CalendarViewModelItem[] checkedCalendars = CalendarList.Where((Office365CalendarViewModelItem d) => d.IsChecked).ToArray();
			// With nothing checked the user is told via a message box and the flag, and the
			// timeline is not added or updated.
			if (checkedCalendars.Any())
			{
				NoCalendarsSelectedMessageVisible = false;
				exchangeTimeline.SelectedCalendars = checkedCalendars.Select((Office365CalendarViewModelItem d) => d.Id).ToArray();
				if (base.State.EditedTimeline == null)
				{
					base.State.AddTimeline(exchangeTimeline);
				}
				else
				{
					base.State.UpdateTimeline(exchangeTimeline);
				}
			}
			else
			{
				ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["Exchange_NoCalendarsSelected_Message"], Translation.Current["Exchange_NoCalendarsSelected_Header"], MessageButtons.Ok);
				NoCalendarsSelectedMessageVisible = true;
				return false;
			}
		}
		catch (Exception ex)
		{
			// Any failure here is reported as an authentication error; Validate then shows the
			// connection status.
			IsAuthSuccess = false;
			Error = ex;
			return false;
		}
		return true;
	}

	public override WizardModel<TimelineEditorWizardState> GetNextPage()
	{
		// Together with IsLastPage, returning null makes this the final wizard page.
		return null;
	}

	public override bool IsLastPage => true;

	protected override void OnCancel()
	{
		// Outside a running authentication, cancel neither cancels nor requests the dialog to
		// close.
		if (cancellationTokenSource != null)
		{
			cancellationTokenSource.Cancel();
			cancellationTokenSource.Dispose();
			base.OnCloseRequested(MessageButtons.Cancel);
		}
	}

	private bool ChangeConnectButtonVisibility()
	{
		// The assignment expression yields true, giving the bool result that Dispatcher.Invoke
		// returns.
		return TestConnectionCommand.CanExecute = true;
	}

	private bool BackgroundValidationTask()
	{
		return Application.Current.Dispatcher.Invoke(Validate);
	}

	private bool Validate()
	{
		// Resets text that int.TryParse rejects, e.g. "abc" or a value beyond int range, to "60",
		// so the later int.Parse does not fail on format.
		if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
		{
			UpdateInterval = "60";
		}
		if (!CheckOrCreateControlSettingsData())
		{
			// Connection status is shown only when the failure was not the no-calendars case, so
			// the two messages never appear together.
			ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
			return false;
		}
		return true;
	}
}
