/*
 * Registers the plugin's services. It builds one jump list retriever and one title retriever that
 * uses it, then adds both as singletons. The title retriever is registered under its own type and
 * as IDocumentRetreiver, so both resolve to the same instance.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Built by hand rather than by the container, so the instance passed to the title
            // retriever is the same one registered and injected into the plugin.
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();

            var customTitleRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);

            services.AddSingleton(customTitleRetreiver);
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(jumpListRecentFileRetriever);
        }
    }
}
