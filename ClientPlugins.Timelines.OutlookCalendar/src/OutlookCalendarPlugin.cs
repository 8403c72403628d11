/*
 * Holds the plugin's type names and its translation key, and registers its loader and fetcher with
 * the dependency injection container.
 */
using Finkit.ManicTime.Client.TimelineVisuals;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public partial class OutlookCalendarPlugin
    {
        /// <summary>
        /// The type name of a timeline source.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";

        /// <summary>
        /// The type name of a timeline.
        /// </summary>
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        /// <summary>
        /// A translation key, not display text; SetupTimeline passes it to the translator to get
        /// the shown name.
        /// </summary>
        private const string Name = "ManicTime.Plugin.OutlookCalendar.Name";
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Both services are singletons, so the container hands out one instance of each.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
