/*
 * View model for the Exchange calendar timeline wizard page, which is the wizard's only and last
 * page: it holds the timeline title and update interval as bindable properties and tests the
 * account connection. When an existing timeline is edited, OnViewLoaded copies its title, interval
 * and credentials into the page and starts a connection test at once; TestConnectionCommand starts
 * the same test on demand. The test and OnCancel share the cts field, which is non-null only while
 * an attempt runs. CanMoveToNextPage validates on the UI dispatcher before the wizard finishes.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;

using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;

using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ManicTime.Office365Calendar;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar.Models;


namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel: WizardModel<TimelineEditorWizardState>
{
  private readonly ITimelineFactory timelineFactory;
  private readonly ITimelineEntityFactory timelineEntityFactory;
  private readonly Office365Authentication authentication;
  private readonly Office365Credentials credentials;
  private readonly Office365CalendarService office365CalenderService;
  private readonly IPE iIpe;
  private readonly GlobalAppSettings globalAppSettings;


  /// <summary>
  /// Set only when an existing timeline is edited; ConnectToAccount passes its negation as the
  /// first argument of RefreshTokenSilentlyAsync.
  /// </summary>
  private bool areCredentialsChanged;

  /// <summary>
  /// Created for each connection attempt and cleared when it ends, so a non-null value tells
  /// OnCancel that an attempt is in flight.
  /// </summary>
  private CancellationTokenSource cts;

  public DelegateCommand TestConnectionCommand { get; set; }


  private string updateInterval;
  public string UpdateInterval
  {
    get => this.updateInterval;
    set
    {
      if (this.updateInterval == value)
        return;
      this.updateInterval = value;
      this.OnPropertyChanged(nameof(this.UpdateInterval));
    }
  }

  private string title;
  public string Title
  {
    get => this.title;
    set
    {
      if (this.title == value)
        return;
      this.title = value;
      this.OnPropertyChanged(nameof(this.Title));
    }
  }

  private bool connectionStatusVisible;
  public bool ConnectionStatusVisible
  {
    get => this.connectionStatusVisible;
    set
    {
      if (this.connectionStatusVisible == value)
        return;
      this.connectionStatusVisible = value;
      this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
    }
  }

  private bool isAuthSuccess;
  public bool IsAuthSuccess
  {
    get => this.isAuthSuccess;
    set
    {
      if (this.isAuthSuccess == value)
        return;
      this.isAuthSuccess = value;
      this.OnPropertyChanged(nameof(this.IsAuthSuccess));
    }
  }

  private Exception error;
  public Exception Error
  {
    get => this.error;
    set
    {
      if (Equals(this.error, value))
        return;
      this.error = value;
      this.OnPropertyChanged(nameof(this.Error));
    }
  }

  private string connectionErrorHelpTopic;
  public string ConnectionErrorHelpTopic
  {
    get => this.connectionErrorHelpTopic;
    set
    {
      if (this.connectionErrorHelpTopic == value)
        return;
      this.connectionErrorHelpTopic = value;
      this.OnPropertyChanged(nameof(this.ConnectionErrorHelpTopic));
    }
  }

  public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
  {
    this.timelineFactory = timelineFactory;
    this.timelineEntityFactory = timelineEntityFactory;
    this.credentials = credentials;
    this.authentication = authentication;
    this.office365CalenderService = office365CalenderService;
    this.iIpe = iIpe;
    this.globalAppSettings = globalAppSettings;
    this.Name = Translation.Current["Plugin/ExchangeCalendar"];
    this.Title = Translation.Current["Plugin/ExchangeCalendar"];
    // The interval is kept as text in seconds, so 600 means ten minutes; CanMoveToNextPage
    // restores this value when the text is not an integer.
    this.UpdateInterval = "600";
    this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
    IsAuthSuccess = false;
    TestConnectionCommand = new DelegateCommand(ConnectToAccount) { CanExecute = true };
    ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
  }

  public override void OnViewLoaded(bool isReloaded)
  {
    base.OnViewLoaded(isReloaded);
    if (State.EditedTimeline != null)
    {
      // An empty or missing display name falls back to the localized plugin name.
      Title = (string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Plugin/ExchangeCalendar"] : State.EditedTimeline.DisplayName);
      // The cast throws if the edited timeline is not an ExchangeCalendarTimeline.
      var editedTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
      // Stored credentials become the global ones only when the timeline carries an access token.
      if (editedTimeline.AccessToken != null)
        credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
      // The stored TimeSpan is shown as whole seconds, e.g. ten minutes becomes "600".
      UpdateInterval = ((TimeSpan)this.State.EditedTimeline.UpdateInterval).TotalSeconds.ToString();

      this.areCredentialsChanged = true;
      ConnectToAccount();
    }
  }

  /// <summary>
  /// Refreshes the token, then reads today's calendar items to check that it works. Success sets
  /// IsAuthSuccess; any exception is stored in Error, logged and shown. Being async void, it is
  /// started without being awaited.
  /// </summary>
  private async void ConnectToAccount()
  {
    // Clears the previous attempt's result so a stale error is not shown while retrying.
    Error = null;
    ConnectionStatusVisible = false;
    try
    {
      try
      {
        ShowCancelButton = true;
        IsRefreshing = true;
        cts = new CancellationTokenSource();
        // ConfigureAwait(false) lets the rest of the method, including the finally block, continue
        // off the UI thread.
        await authentication.RefreshTokenSilentlyAsync(this.areCredentialsChanged == false, cts.Token).ConfigureAwait(false);
        // The range starts and ends on today's date, keeping the check to a single day.
        await office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);
        IsAuthSuccess = true;
      }
      catch (Exception e)
      {
        Error = e;
        ApplicationLog.WriteError(e);
        IsAuthSuccess = false;
        ConnectionStatusVisible = true;
      }
    }
    finally
    {
      ShowCancelButton = false;
      IsRefreshing = false;
      // With the field cleared, a later OnCancel finds no attempt and does not request closing.
      cts = null;
    }
  }

  public override Task<bool> CanMoveToNextPage()
  {
    // The check touches bound properties, so it runs on the WPF dispatcher; Task.Run wraps it so
    // the method returns a Task.
    return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
    {
      // Empty or non-numeric text such as "abc" is reset to "600"; any text int.TryParse accepts,
      // such as "-5", is kept.
      if (string.IsNullOrEmpty(UpdateInterval) || int.TryParse(UpdateInterval, out var value) == false)
      {
        UpdateInterval = "600";
      }
      if (IsValid())
        return true;
      // A failed check makes the connection status visible so the user sees why the wizard cannot
      // finish.
      ConnectionStatusVisible = true;
      return false;
    })
    );
  }



  /// <summary>
  /// Returns the edited timeline's color, or the RGB value (217, 176, 140) that ColorHelper packs
  /// for a new timeline.
  /// </summary>
  private int GetFirstTimelineColorIfAlreadyPresent()
  {
    if (this.State.EditedTimeline != null)
      return ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color;
    
    return ColorHelper.RgbValuesToColor(217, 176, 140);
  }
  public override WizardModel<TimelineEditorWizardState> GetNextPage()
  {
    // No page follows this one; together with IsLastPage this page ends the wizard.
    return null;
  }

  public override bool IsLastPage => true;
  protected override void OnCancel()
  {
    // Closing is requested only when a connection attempt is in flight. The source is taken once,
    // as the attempt's finally block may clear the field on a worker thread meanwhile.
    var source = Interlocked.Exchange(ref this.cts, null);
    if (source != null)
    {
      // The source now belongs to this method after the exchange, so it is cancelled and then
      // disposed here.
      source.Cancel();
      source.Dispose();
      this.OnCloseRequested(MessageButtons.Cancel);
    }
  }
}
