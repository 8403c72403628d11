/*
 * Holds the type-name keys the plugin registers under; both constants share one value.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}
