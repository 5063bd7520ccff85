/*
 * Connects a Google account and lets the user choose which of its calendars a Google Calendar
 * timeline shows, as the only page of the timeline wizard. For a new timeline, the Authorize
 * command gets a credential under a random login hint and then loads the calendar list. For an
 * edited timeline there is no authorization step: the list loads when the view loads, using the
 * timeline's stored key, and its saved calendars come pre-checked. When the wizard moves on,
 * UpdateTimelineFromDialog writes the title, update interval and checked calendar ids into a new
 * or existing timeline and adds or updates it in the wizard state. Status text and Authorize
 * button visibility are derived from the credential, the edited timeline and the last error.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Services;
using Google;
using Google.Apis.Auth.OAuth2;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Private members

        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// Made once per view model. It keys the credential request and the first calendar list
        /// load, and it becomes the new timeline's TimelineKey.
        /// </summary>
        private readonly string loginHint = Guid.NewGuid().ToString();
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Stays null until authorization succeeds. For a new timeline, a non-null value is what
        /// counts as connected.
        /// </summary>
        private UserCredential userCredential;
        /// <summary>
        /// Set only while an authorization is running, so OnCancel can cancel that attempt.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        #endregion

        #region Public properties

        public DelegateCommand AuthorizeCommand
        {
            get { return authorizeCommand; }
            private set { authorizeCommand = value; }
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

            // StatusText and AuthorizeButtonVisible are derived from this flag, so their changes
            // are raised here.
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;

                OnPropertyChanged("StatusText");
                OnPropertyChanged("AuthorizeButtonVisible");
            }
        }

        public Exception Error
        {
            get { return error; }

            // A new error is shown to the user at once. Assigning the same instance again shows
            // nothing.
            set
            {
                if (error == value) return;
                error = value;

                ViewHelper.ShowError(WindowHost, error);

                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }

            set
            {
                if (calendarList == value) return;
                calendarList = value;

                OnPropertyChanged(nameof(CalendarList));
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

        public bool ConnectionSuccessful
        {
            get
            {
                // True when a new timeline has a credential or an existing timeline is being
                // edited, and no error is recorded. For example, editing a timeline whose calendar
                // list failed to load gives false.
                return (State.EditedTimeline == null && userCredential != null || State.EditedTimeline != null) && Error == null;
            }
        }

        public string StatusText
        {
            get
            {
                // Null while the status is hidden. With no error and no connection, Error?.Message
                // also yields null.
                if (!ConnectionStatusVisible) return null;
                return ConnectionSuccessful ? "Connected" : Error?.Message;
            }
        }

        public bool AuthorizeButtonVisible
        {
            // Shown only for a new timeline that has not been authorized yet.
            get { return State.EditedTimeline == null && userCredential == null; }
        }

        #endregion

        #region Constructor and initialization

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current[Wizard.Resources.PluginName];
            Title = Translation.Current[Wizard.Resources.PluginName];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(Authorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// A new timeline waits for Authorize. An edited one loads its calendars right away.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            bool isNew = State.EditedTimeline == null;

            AuthorizeCommand.CanExecute = isNew;

            if (isNew)
            {
                return;
            }

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Localization.Strings.Base.NewTimeline] : State.EditedTimeline.DisplayName;

            try
            {
                await DisplayCalendarListAsync();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // ConnectionSuccessful has no setter, so its change is raised by hand once loading
            // ends.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        #endregion

        #region Authorization

        /// <summary>
        /// Asks for a credential that can be cancelled, then loads the calendar list. Failures are
        /// shown through Error and the status line.
        /// </summary>
        private async void Authorize()
        {
            // The field is cleared directly, bypassing the setter, so clearing triggers no error
            // display.
            error = null;
            ConnectionStatusVisible = false;
            try
            {
                // A fresh source for each attempt, so OnCancel cancels only the current one.
                cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                IsRefreshing = true;

                await GetUserCredentialAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled attempt ends quietly and the status stays hidden.
                return;
            }
            catch (Exception ex)
            {
                // The credential is dropped so the Authorize button shows again for a retry.
                userCredential = null;
                Error = ex;
                ConnectionStatusVisible = true;
                return;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the cancel button and busy
                // state never stay on.
                ShowCancelButton = false;
                IsRefreshing = false;
                cancellationTokenSource = null;
            }

            try
            {
                // Runs only after a credential was obtained.
                await DisplayCalendarListAsync();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            OnPropertyChanged("AuthorizeButtonVisible");
            ConnectionStatusVisible = true;
        }

        private async Task<bool> GetUserCredentialAsync(CancellationToken cancellationToken)
        {
            // Kept in the field so ConnectionSuccessful, AuthorizeButtonVisible and
            // UpdateTimelineFromDialog can read it.
            userCredential = await googleCalendarService.GetCredentialsAsync(loginHint, cancellationToken);
            return userCredential != null;
        }

        #endregion

        #region Page 1

        private async Task DisplayCalendarListAsync()
        {
            try
            {
                // A null edited timeline casts to null. A timeline of another type throws
                // InvalidCastException, which the catch below records.
                var timeline = (GoogleCalendarTimeline) State.EditedTimeline;
                if (timeline == null)
                {
                    CalendarList = await googleCalendarService.GetCalendarList(loginHint);
                }
                else
                {
                    // The stored key matches the login hint used when this page created the
                    // timeline.
                    CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

                    if (timeline.CalendarsToShow != null)
                    {
                        // Checks each listed calendar whose id was saved. Saved ids that are no
                        // longer listed are ignored.
                        EnumerableHelper.Each(CalendarList, c =>
                        {
                            if (timeline.CalendarsToShow.Contains(c.Id))
                                c.IsChecked = true;
                        });
                    }
                }

                CalendarListVisible = true;
            }
            catch (Exception ex)
            {
                // Errors are recorded and shown instead of thrown. CalendarListVisible stays
                // false.
                Error = ex;
            }
        }

        /// <summary>
        /// Returns true only when a timeline was added to or updated in the state.
        /// </summary>
        private bool UpdateTimelineFromDialog()
        {
            ConnectionStatusVisible = false;
            // Same connection test as ConnectionSuccessful, without the error check.
            if (State.EditedTimeline == null && userCredential != null || State.EditedTimeline != null)
            {
                GoogleCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (GoogleCalendarTimeline) timelineFactory.Create(GoogleCalendarTimeline.PluginName, GoogleCalendarPlugin.DefaultFolderName);
                    timeline.SourceAddress = string.Empty;
                    // Stores the login hint as the key, so later edits load calendars for the same
                    // account.
                    timeline.TimelineKey = loginHint;
                    timeline.SourceTypeName = GoogleCalendarTimeline.PluginName;
                }
                else
                {
                    timeline = (GoogleCalendarTimeline) State.EditedTimeline;
                }

                // An empty title falls back to a localized default name.
                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current[Localization.Strings.AddNetTimeline.NetScheduleShort];
                timeline.UpdateInterval = TimeSpan.FromMinutes(DefaultSettings.NetTimelineMinimumReloadIntervalInMinutes);

                var checkedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(i => i.IsChecked);
                // Where returns a lazy sequence, so the cast yields null and ToArray runs the
                // filter once for both Any and Select.
                var checkedConfigurations = checkedCalendars as GoogleCalendarListItem[] ?? checkedCalendars.ToArray();
                // For example, if three calendars are listed and none is checked, an error is
                // shown and false keeps the wizard on this page.
                if (!checkedConfigurations.Any())
                {
                    Error = new ArgumentException(Resources.ErrorNoCalendarIsChecked);
                    ConnectionStatusVisible = true;
                    return false;
                }

                timeline.CalendarsToShow = checkedConfigurations.Select(configuration => configuration.Id).ToArray();

                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
                return true;
            }
            return false;
        }
        #endregion

        #region Page 2

        /// <summary>
        /// There is no further page. IsLastPage is true.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Runs UpdateTimelineFromDialog on the UI dispatcher from a pool task, since it sets
            // bound properties and shows errors.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => UpdateTimelineFromDialog()));
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        #endregion

        #region Dialog events

        /// <summary>
        /// Acts only while an authorization is pending: it signals the token given to the
        /// credential request and asks to close with Cancel. Otherwise nothing happens here.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        #endregion
    }
}
