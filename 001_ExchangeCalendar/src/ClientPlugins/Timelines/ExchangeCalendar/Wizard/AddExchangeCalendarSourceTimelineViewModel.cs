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
	private readonly ITimelineFactory g;
	private readonly Office365Authentication h;
	private readonly Office365Credentials i;
	private readonly Office365CalendarService j;
	private bool k;
	private DelegateCommand l;
	private string m;
	private string n;
	private bool o;
	private bool p;
	private Exception q;
	private bool r;
	private string s;
	private bool t;
	private Office365CalendarViewModelItem[] u;
	private CancellationTokenSource v;

	public DelegateCommand TestConnectionCommand
	{
		get { return l; }
		set { l = value; }
	}

	public string UpdateInterval
	{
		get { return m; }
		set
		{
			if (m == value) return;
			m = value;
			OnPropertyChanged(nameof(UpdateInterval));
		}
	}

	public string Title
	{
		get { return n; }
		set
		{
			if (n == value) return;
			n = value;
			OnPropertyChanged(nameof(Title));
		}
	}

	public bool ConnectionStatusVisible
	{
		get { return o; }
		set
		{
			if (o == value) return;
			o = value;
			OnPropertyChanged(nameof(ConnectionStatusVisible));
		}
	}

	public bool IsAuthSuccess
	{
		get { return p; }
		set
		{
			if (p == value) return;
			p = value;
			OnPropertyChanged(nameof(IsAuthSuccess));
		}
	}

	public Exception Error
	{
		get { return q; }
		set
		{
			if (q == value) return;
			q = value;
			OnPropertyChanged(nameof(Error));
		}
	}

	public bool NoCalendarsSelectedMessageVisible
	{
		get { return r; }
		set
		{
			if (r == value) return;
			r = value;
			OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
		}
	}

	public string ConnectionErrorHelpTopic
	{
		get { return s; }
		set
		{
			if (s == value) return;
			s = value;
			OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
		}
	}

	public bool CalendarListVisible
	{
		get { return t; }
		set
		{
			if (t == value) return;
			t = value;
			OnPropertyChanged(nameof(CalendarListVisible));
		}
	}

	public Office365CalendarViewModelItem[] CalendarList
	{
		get { return u; }
		set
		{
			if (u == value) return;
			u = value;
			OnPropertyChanged(nameof(CalendarList));
		}
	}

	public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
	{
		g = timelineFactory;
		i = credentials;
		h = authentication;
		j = office365CalenderService;
		Name = Translation.Current["GettingStarted_ConnectToTimeline_Exchange_DisplayName"];
		Title = Translation.Current["GettingStarted_ConnectToTimeline_Exchange_DisplayName"];
		UpdateInterval = "60";
		HelpTopic = WebTopics.HelpAddExchangeTimeline;
		IsAuthSuccess = false;
		TestConnectionCommand = new DelegateCommand(MainAuthenticationMenthod)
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
			var exchangeCalendarTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
			UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
			if (exchangeCalendarTimeline.AccessToken != null)
			{
				i.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
			}
			k = true;
			MainAuthenticationMenthod();
			TestConnectionCommand.CanExecute = false;
		}
	}

	private async void MainAuthenticationMenthod()
	{
		Error = null;
		ConnectionStatusVisible = false;
		NoCalendarsSelectedMessageVisible = false;
		try
		{
			base.IsRefreshing = true;
			base.ShowCancelButton = true;
			v = new CancellationTokenSource();
			await h.RefreshTokenSilentlyAsync(!k, v.Token).ConfigureAwait(continueOnCapturedContext: false);
			await GetCalendars().ConfigureAwait(continueOnCapturedContext: false);
			IsAuthSuccess = true;
		}
		catch (Exception ex)
		{
			Error = ex;
			ApplicationLog.WriteError(ex);
			ConnectionStatusVisible = true;
			Application.Current.Dispatcher.Invoke(ChangeConnectButtonVisibility);
			IsAuthSuccess = false;
			CalendarListVisible = false;
		}
		finally
		{
			base.ShowCancelButton = false;
			base.IsRefreshing = false;
			v = null;
		}
	}

	public override Task<bool> CanMoveToNextPage()
	{
		return Task.Run(BackgroundValidationTask);
	}

	private async Task GetCalendars()
	{
		var editedTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
		CalendarList = await j.GetCalendarViewModelItems();
		if (editedTimeline != null)
		{
			if (editedTimeline.SelectedCalendars != null)
			{
				CalendarList.Each(d =>
				{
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
		return ColorHelper.RgbValuesToColor(0, 120, 212);
	}

	private bool CheckOrCreateControlSettingsData()
	{
		try
		{
			ExchangeCalendarTimeline exchangeTimeline;
			if (base.State.EditedTimeline == null)
			{
				exchangeTimeline = (ExchangeCalendarTimeline)g.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
				exchangeTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
			}
			else
			{
				exchangeTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
			}
			exchangeTimeline.DisplayName = (!string.IsNullOrEmpty(Title)) ? Title : Translation.Current["NewTimelineSource_DefaultName"];
			exchangeTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
			exchangeTimeline.Color = GetColor();
			((ConcurrentDictionary<string, object>)exchangeTimeline.Properties).TryRemove("serializedTokenCacheFormat", out var _);
			((ConcurrentDictionary<string, object>)exchangeTimeline.Properties).TryRemove("validUntilUtc", out var _);
			exchangeTimeline.SerializedTokenCacheFormat = i.SerializedTokenCacheFormat;
			exchangeTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(i.ValidUntilUtc);
			exchangeTimeline.AccessToken = i.AccessToken;
			if (i.SerializedTokenCache != null)
			{
				exchangeTimeline.SerializedTokenCache = i.SerializedTokenCache.Select((byte d) => (int)d).ToArray();
			}
			exchangeTimeline.SourceAddress = "";
			Office365CalendarViewModelItem[] array = CalendarList.Where((Office365CalendarViewModelItem d) => d.IsChecked).ToArray();
			if (array.Any())
			{
				NoCalendarsSelectedMessageVisible = false;
				exchangeTimeline.SelectedCalendars = array.Select((Office365CalendarViewModelItem d) => d.Id).ToArray();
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
			IsAuthSuccess = false;
			Error = ex;
			return false;
		}
		return true;
	}

	public override WizardModel<TimelineEditorWizardState> GetNextPage()
	{
		return null;
	}

	public override bool IsLastPage => true;

	protected override void OnCancel()
	{
		if (v != null)
		{
			v.Cancel();
			v.Dispose();
			base.OnCloseRequested(MessageButtons.Cancel);
		}
	}

	private bool ChangeConnectButtonVisibility()
	{
		var flag = (TestConnectionCommand.CanExecute = true);
		return flag;
	}

	private bool BackgroundValidationTask()
	{
		return Application.Current.Dispatcher.Invoke(MainValidationMethod);
	}

	private bool MainValidationMethod()
	{
		if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
		{
			UpdateInterval = "60";
		}
		if (!CheckOrCreateControlSettingsData())
		{
			ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
			return false;
		}
		return true;
	}
}
