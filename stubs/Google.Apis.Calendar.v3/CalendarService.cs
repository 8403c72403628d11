// Stand-in for the Google Calendar v3 client package (not served by the registry): the service,
// the requests and the data types that the Google calendar part calls, and no more. Requests go
// through the served Google.Apis package, so the signed-in credential signs them; the address is
// the GOOGLE_CALENDAR_URL setting (an environment variable), by default the public service.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }

        public override string Name => "calendar";
        public override string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => [];
        /// <summary>
        /// There is no batch endpoint here, unlike the real CalendarService, which has one for
        /// sending several requests together.
        /// </summary>
        public override string BatchUri => null;
        public override string BatchPath => null;
    }

    /// <summary>A GET request of the calendar API whose query parameters are its [RequestParameter] properties.</summary>
    public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarRequest(IClientService service, string restPath) : base(service)
        {
            RestPath = restPath;
            InitParameters();
        }

        public override string MethodName => RestPath;
        public override string HttpMethod => "GET";
        public override string RestPath { get; }

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var property in GetType().GetProperties())
            {
                var attribute = (RequestParameterAttribute) Attribute.GetCustomAttribute(property, typeof(RequestParameterAttribute));
                if (attribute != null)
                    RequestParameters.Add(attribute.Name, new Parameter
                    {
                        Name = attribute.Name,
                        IsRequired = attribute.Type == RequestParameterType.Path,
                        ParameterType = attribute.Type == RequestParameterType.Path ? "path" : "query"
                    });
            }
        }
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service) => this.service = service;

        public ListRequest List() => new(service);

        public GetRequest Get(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "users/me/calendarList")
            {
            }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }
        }

        public class GetRequest : CalendarRequest<Data.CalendarListEntry>
        {
            public GetRequest(IClientService service, string calendarId) : base(service, "users/me/calendarList/{calendarId}")
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }
        }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service) => this.service = service;

        public ListRequest List(string calendarId) => new(service, calendarId);

        /// <summary>
        /// Only the parameters used here are declared. The real request also has others, such as
        /// maxResults, orderBy, q and timeZone, which this one cannot send.
        /// </summary>
        public class ListRequest : CalendarRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            /// <summary>RFC 3339: the events that end after this time.</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string TimeMin { get; set; }

            /// <summary>RFC 3339: the events that start before this time.</summary>
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string TimeMax { get; set; }

            /// <summary>Recurring events as their single instances.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }
        }
    }

    public class ColorsResource
    {
        private readonly IClientService service;

        public ColorsResource(IClientService service) => this.service = service;

        public GetRequest Get() => new(service);

        public class GetRequest : CalendarRequest<Data.Colors>
        {
            public GetRequest(IClientService service) : base(service, "colors")
            {
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// The data classes hold only the fields listed, so any other field in the JSON reply is
    /// dropped when it is read, unlike the real classes, which map the full resource.
    /// </summary>
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string ColorId { get; set; }
        public string BackgroundColor { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    /// <summary>An all-day event has a Date ("yyyy-MM-dd"); any other a DateTime.</summary>
    public class EventDateTime
    {
        public string Date { get; set; }
        public DateTimeOffset? DateTime { get; set; }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
        public IDictionary<string, ColorDefinition> Event { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
        public string Foreground { get; set; }
    }
}
