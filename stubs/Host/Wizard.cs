// Stand-in of the host's wizard and view types that the timeline parts' add-timeline wizards use. WPF code: compiled here, run on Windows.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

/// <summary>Keys of the host's own translations.</summary>
public static class Localization
{
    public static class Strings
    {
        public static class Base
        {
            public const string NewTimeline = "NewTimeline";
        }

        public static class AddNetTimeline
        {
            public const string NetScheduleShort = "AddNetTimeline_NetScheduleShort";
        }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        OkCancel,
        Cancel
    }

    public static class ViewHelper
    {
        public static MessageButtons ShowMessage(Window? owner, string message, string header, MessageButtons buttons)
        {
            var result = owner == null
                ? MessageBox.Show(message, header, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel)
                : MessageBox.Show(owner, message, header, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);
            return result == MessageBoxResult.Cancel ? MessageButtons.Cancel : MessageButtons.Ok;
        }

        public static void ShowError(Window? owner, Exception error) => ShowMessage(owner, error.Message, "Error", MessageButtons.Ok);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/timelines/exchange";
        public const string HelpAddGoogleTimeline = "help/timelines/google";
        public const string HelpAddOutlookTimeline = "help/timelines/outlook";
        public const string AuthenticationIssues = "help/timelines/authentication";
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }
}

namespace Finkit.ManicTime.Shared.Services
{
    public static class DefaultSettings
    {
        public const int NetTimelineMinimumReloadIntervalInMinutes = 5;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? CanExecuteChanged;

        bool ICommand.CanExecute(object? parameter) => CanExecute;

        public void Execute(object? parameter) => execute();
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    using Finkit.ManicTime.Client.Views;

    /// <summary>A wizard page's view.</summary>
    public class ViewControl : UserControl
    {
    }

    /// <summary>What the add/edit timeline wizard works on: the timeline being edited (null for a new one) and the timelines to add or update.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = [];
        public List<Timeline> UpdatedTimelines { get; } = [];

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>A wizard page's view model.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        private string? _name;
        private string? _helpTopic;
        private bool _isRefreshing;
        private bool _showCancelButton;

        public TState State { get; set; } = new();

        public Window? WindowHost { get; set; }

        public string? Name
        {
            get => _name;
            set => Set(ref _name, value, nameof(Name));
        }

        public string? HelpTopic
        {
            get => _helpTopic;
            set => Set(ref _helpTopic, value, nameof(HelpTopic));
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => Set(ref _isRefreshing, value, nameof(IsRefreshing));
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set => Set(ref _showCancelButton, value, nameof(ShowCancelButton));
        }

        public virtual bool IsLastPage => false;

        public event PropertyChangedEventHandler? PropertyChanged;

        public event Action<MessageButtons>? CloseRequested;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState>? GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
