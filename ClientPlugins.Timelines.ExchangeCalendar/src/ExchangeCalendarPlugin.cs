/*
 * Hooks the Exchange calendar timeline into the host at plugin start-up and declares the services
 * it depends on. The constructor receives its collaborators by injection and registers all of them
 * under TimelineTypeName: the timeline type, a factory for ExchangeCalendarTimeline, the entity
 * factory, the activity fetcher, the day-view loader, the source-type entry and the add-timeline
 * view-model factory. ExchangeCalendarPluginServiceConfigurator supplies those services, most of
 * them as single shared instances.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Resources;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string PluginNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // WithAllowMultipleInstances lets several Exchange calendar timelines exist. Each one
        // takes its default display name from this type through the factory below.
        TimelineType timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => translator.GetTranslation(ResourceKey.Timeline.Types.ExchangeCalendar.DisplayName)).WithAllowMultipleInstances();
        timelineTypeRegistry.RegisterTimeline(timelineType);
        timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));


        // Activities on this timeline are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
        // The source type uses the same key as the timeline type, so the fetcher, loader and
        // view-model registrations all resolve through one name. Its display name and description
        // are read through the translator whenever they are requested.
        sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(ResourceKey.Timeline.Types.ExchangeCalendar.DisplayName),
                4)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Resources/Exchange 2007.png")
            .WithGetDescription(() => translator.GetTranslation(ResourceKey.Timeline.Types.ExchangeCalendar.Description)));
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);
    }
}

public class ExchangeCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        // Apart from the add-timeline view model, each service is registered as one instance for
        // the container's lifetime, so every Exchange timeline works through the same instances.
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();
        services.AddSingleton<Office365Credentials>();
        // Registered as transient, so each resolution yields a fresh view model.
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
    }
}
