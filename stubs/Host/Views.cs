// Stand-in for the host program's views and wizard pages.
using System.ComponentModel;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>Base of the plug-ins' XAML views.</summary>
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public static class ViewHelper
    {
        public static void ShowError(object windowHost, Exception error) =>
            Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(error);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    using Finkit.ManicTime.Plugins.Timelines;

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>One page of a host wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public TState State { get; set; } = new();
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool ShowCancelButton { get; set; }
        public bool IsRefreshing { get; set; }
        public object WindowHost { get; set; }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons button) => CloseRequested?.Invoke(button);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>The timeline a wizard edits, and the timelines it adds or updates.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    /// <summary>A command that a WPF button binds: it runs its action while CanExecute is set.</summary>
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action execute;
        private bool canExecute;

        public DelegateCommand(Action execute) => this.execute = execute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                if (canExecute == value)
                    return;
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Execute() => execute();

        bool System.Windows.Input.ICommand.CanExecute(object parameter) => CanExecute;

        void System.Windows.Input.ICommand.Execute(object parameter) => Execute();
    }
}
