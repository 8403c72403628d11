// Stand-in for the host program's plug-in API: how a part is described, configured and translated.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Run by the host before the part's [Plugin] classes are created.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class the host creates, or a method it calls, with services from the container.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class PluginAttribute : Attribute
    {
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host's translator: English texts for the keys it knows, the key itself otherwise.</summary>
    public class Translator : ITranslator
    {
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["ManicTime.Plugin.OutlookCalendar.Name"] = "Outlook calendar",
            ["ManicTime.Plugin.OutlookCalendar.Functionality.Setup"] = "Outlook calendar setup",
            ["ManicTime.Plugin.GoogleCalendar.Name"] = "Google calendar",
            ["ManicTime.Plugin.Common.Group"] = "Group",
            ["ManicTime.Plugin.SingleGroup.Name"] = "Calendar",
            [Finkit.ManicTime.Plugins.Resources.ResourceKey.Timeline.Types.ExchangeCalendar.DisplayName] = "Exchange calendar",
            [Finkit.ManicTime.Plugins.Resources.ResourceKey.Timeline.Types.ExchangeCalendar.Description] = "Shows the events of an Office 365 or Exchange calendar.",
        };

        public string GetTranslation(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>What the host tells a part about itself: its description, its assembly folder and its content folder.</summary>
    public class PluginContext
    {
        public PluginContext(PluginSpec spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public PluginSpec Spec { get; }

        public string AssemblyDir { get; }

        public string ContentDir { get; }
    }

    public class PluginSpec
    {
        public PluginSpec(Assembly assembly)
        {
            Name = assembly.GetName().Name;
        }

        public string Name { get; }
    }
}

namespace Finkit.ManicTime.Plugins.Resources
{
    public static class ResourceKey
    {
        public static class Timeline
        {
            public static class Types
            {
                public static class ExchangeCalendar
                {
                    public const string DisplayName = "Timeline/Types/ExchangeCalendar/DisplayName";
                    public const string Description = "Timeline/Types/ExchangeCalendar/Description";
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's current UI language; the stand-in has English only.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        private static readonly Dictionary<string, string> Texts = new()
        {
            ["Plugin/ExchangeCalendar"] = "Exchange calendar",
        };

        public string this[string key] => Texts.TryGetValue(key, out var text) ? text : key;
    }
}
