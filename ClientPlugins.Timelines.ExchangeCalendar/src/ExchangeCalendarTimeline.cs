/*
 * Gives typed access to an Exchange calendar timeline's Properties dictionary: a color, token data
 * and an optional calendar id. Each setter writes under a key equal to its property name, and each
 * getter reads that key back through GetPropertyValueOrDefault. The importer also reads Username
 * and Password keys, which have no accessor here.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>("Color");
            set => Properties["Color"] = value;
        }           
        
        // Access Token
        public string AccessToken
        {
            // The importer throws when this is null and no legacy Username and Password are
            // present.
            get => GetPropertyValueOrDefault<string>("AccessToken");
            set => Properties["AccessToken"] = value;
        }

        // Serialized Token Cache
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
            set => Properties["SerializedTokenCache"] = value;
        }

        // Valid Until Utc
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>("ValidUntilUtc");
            set => Properties["ValidUntilUtc"] = value;
        }


        // Serialized Token Cache Format
        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
            set => Properties["SerializedTokenCacheFormat"] = value;
        }

        // Id of exchange calendar or null
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
            set => Properties["ExchangeCalendarId"] = value;
        }

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
