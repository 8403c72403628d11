/*
 * A wizard page that authorizes a Google account, lets the user pick calendars and stores a Google
 * Calendar timeline in the wizard state. For a new timeline, Authorize requests credentials under
 * a fresh key and then loads the calendar list under that key. For an existing timeline,
 * OnViewLoaded loads the list under the timeline's stored key, re-checks its saved calendars and
 * disables authorization. Leaving the page runs SaveTimeline on the UI dispatcher, which adds or
 * updates the timeline in State only if at least one calendar is checked.
 */
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;
    private DelegateCommand authorizeCommand;
    private string title;
    private bool connectionStatusVisible;
    private Exception error;
    private GoogleCalendarListItem[] calendarList;
    private bool calendarListVisible;
    private string connectionErrorHelpTopic;
    private UserCredential credential;
    private CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Made once per view model, so the credential request, the calendar list fetch and the new
    /// timeline's TimelineKey all share one key.
    /// </summary>
    private readonly string timelineKey = Guid.NewGuid().ToString();

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;
        Name = Translation.Current["Google Calendar"];
        Title = Translation.Current["Google Calendar"];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(Authorize);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public DelegateCommand AuthorizeCommand
    {
        get => authorizeCommand;
        private set => authorizeCommand = value;
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
                return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// Raises change only for the two derived properties built on this flag, not for
    /// ConnectionStatusVisible itself.
    /// </summary>
    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value)
                return;
            connectionStatusVisible = value;
            OnPropertyChanged("ConnectionStatusText");
            OnPropertyChanged("HasConnectionError");
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value)
                return;
            error = value;
            OnPropertyChanged("HasConnectionError");
            // Every assignment of a different error shows the error dialog, including from
            // SaveTimeline; clearing it shows none.
            if (error != null)
                ViewHelper.ShowError(WindowHost, error);
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => calendarList;
        set
        {
            if (calendarList == value)
                return;
            calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool CalendarListVisible
    {
        get => calendarListVisible;
        set
        {
            if (calendarListVisible == value)
                return;
            calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value)
                return;
            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// False while there is neither an edited timeline nor a credential, otherwise true only while
    /// Error is null. When editing with no error it is true without any authorization. No setter
    /// raises its change, so Authorize raises it explicitly.
    /// </summary>
    public bool ConnectionSuccessful
    {
        get
        {
            if (State.EditedTimeline == null && credential == null)
                return false;
            return Error == null;
        }
    }

    /// <summary>True while the connection status shows and there is an error to show with it.</summary>
    public bool HasConnectionError => ConnectionStatusVisible && Error != null;

    /// <summary>The status line while the connection status shows; null while it is hidden.</summary>
    public string ConnectionStatusText => ConnectionStatusVisible ? (ConnectionSuccessful ? "Connected." : "Not connected.") : null;

    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        bool isNewTimeline = State.EditedTimeline == null;
        if (!isNewTimeline)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Google Calendar"] : State.EditedTimeline.DisplayName;
            try
            {
                await RefreshCalendarList();
            }
            catch (Exception ex)
            {
                // Async void, as Authorize is: a failure is shown in Error instead of escaping.
                Error = ex;
            }
        }
        // Existing timelines reuse the credentials stored under their own key, so authorization is
        // offered only for a new timeline.
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    private async void Authorize()
    {
        // A new attempt starts without the last attempt's error, and its status shows again when it ends.
        Error = null;
        ConnectionStatusVisible = false;
        IsRefreshing = true;
        try
        {
            // Cancellation is swallowed with no Error and keeps any earlier credential. Other
            // failures drop the credential so ConnectionSuccessful turns false.
            try
            {
                ShowCancelButton = true;
                // A new source for each attempt. OnCancel acts only while one exists.
                cancellationTokenSource = new CancellationTokenSource();
                await RequestCredentialsAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                credential = null;
                Error = ex;
            }
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            // Cleared so that Cancel after the attempt ends no longer cancels and closes the page.
            cancellationTokenSource = null;
        }
        try
        {
            // Runs even after a failed or cancelled attempt, using timelineKey. A failure here
            // lands in Error as well.
            await RefreshCalendarList();
        }
        catch (Exception ex)
        {
            Error = ex;
        }
        // ConnectionSuccessful has no backing field, so its change is raised here, before the
        // status line is shown again.
        OnPropertyChanged("ConnectionSuccessful");
        ConnectionStatusVisible = true;
    }

    public override async Task<bool> CanMoveToNextPage()
    {
        // SaveTimeline sets bound properties and may show a dialog, so a pool task marshals it to
        // the UI thread with Dispatcher.Invoke and the awaited result decides whether the wizard
        // may move on.
        return await Task.Factory.StartNew(() => System.Windows.Application.Current.Dispatcher.Invoke<bool>(SaveTimeline));
    }

    private async Task<bool> RequestCredentialsAsync(CancellationToken cancellationToken)
    {
        // A null result leaves credential null, which SaveTimeline treats as not authorized for a
        // new timeline.
        credential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
        return credential != null;
    }

    private bool SaveTimeline()
    {
        ConnectionStatusVisible = false;
        GoogleCalendarTimeline googleCalendarTimeline;
        // An edited timeline is changed in place. A new one is created only with a credential.
        // Otherwise the method returns false and the page stays open.
        if (State.EditedTimeline != null)
        {
            googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
        }
        else if (credential != null)
        {
            googleCalendarTimeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "Google Calendar");
            googleCalendarTimeline.SourceAddress = "";
            googleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            googleCalendarTimeline.TimelineKey = timelineKey;
        }
        else
        {
            return false;
        }
        googleCalendarTimeline.DisplayName = (!string.IsNullOrEmpty(Title)) ? Title : Translation.Current["Google Calendar"];
        // Fixed at 180 minutes, replacing any interval an edited timeline had.
        googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(180.0);
        GoogleCalendarListItem[] checkedCalendars = (from x in CalendarList where x.IsChecked
                                                     select x).ToArray();
        // Setting Error here shows the message dialog through its setter before the status line is
        // shown again.
        if (!checkedCalendars.Any())
        {
            Error = new ArgumentException("Add at least one event provider.");
            ConnectionStatusVisible = true;
            return false;
        }
        googleCalendarTimeline.CalendarsToShow = (from x in checkedCalendars
                                                  select x.Id).ToArray();
        // The same null check as above decides between adding and updating, so the timeline is
        // stored once.
        if (State.EditedTimeline == null)
        {
            State.AddTimeline(googleCalendarTimeline);
        }
        else
        {
            State.UpdateTimeline(googleCalendarTimeline);
        }
        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // The page is the wizard's only page: no next page, and IsLastPage is true.
        return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        if (cancellationTokenSource != null)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }

    private async Task RefreshCalendarList()
    {
        // Null for a new timeline, which selects the fetch under this page's own key.
        GoogleCalendarTimeline gcTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
        if (gcTimeline == null)
        {
            CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
        }
        else
        {
            CalendarList = await googleCalendarService.GetCalendarList(gcTimeline.TimelineKey);
            // Each item is checked exactly when its Id is saved, e.g. saved ["a"] with items a and
            // b gives a checked and b unchecked. With no saved list, items keep the state the
            // service gave them.
            if (gcTimeline.CalendarsToShow != null)
            {
                CalendarList.Each((GoogleCalendarListItem x) =>
                {
                    x.IsChecked = gcTimeline.CalendarsToShow.Contains(x.Id);
                });
            }
        }
        // Reached only after a successful fetch. If GetCalendarList throws, the list keeps its
        // previous visibility.
        CalendarListVisible = true;
    }
}
