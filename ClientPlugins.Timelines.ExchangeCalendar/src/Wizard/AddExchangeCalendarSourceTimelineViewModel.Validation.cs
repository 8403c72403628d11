using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel
{
  /// <summary>
  /// Passes only after a successful connection test. The edited timeline, or a new one, then takes
  /// the page's title and interval and the shared credentials' token, and goes to the wizard state.
  /// </summary>
  private bool IsValid()
  {
    if (!IsAuthSuccess)
      return false;

    var timeline = (ExchangeCalendarTimeline)(this.State.EditedTimeline ??
        timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, Title));
    timeline.DisplayName = Title;
    timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
    timeline.Color = GetFirstTimelineColorIfAlreadyPresent();
    timeline.AccessToken = credentials.AccessToken;
    timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
    timeline.SerializedTokenCache = credentials.ExchangeSerializedTokenCache?.Select(a => (int)a).ToArray();
    timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

    if (this.State.EditedTimeline == null)
      this.State.AddTimeline(timeline);
    else
      this.State.UpdateTimeline(timeline);
    return true;
  }
}
