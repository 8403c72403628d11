/*
 * Fetches a mailbox's calendar items over Exchange Web Services in one blocking round trip.
 * GetCalendarItems builds a FindItem SOAP envelope whose CalendarView covers the range, posts it
 * with a Basic Authorization header, and maps every CalendarItem element of the reply onto a
 * CalendarItemType. A non-success HTTP status throws before the body is read, and a MessageText
 * element in the reply becomes an exception instead of a result. The only shared state is the
 * static HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    /// Old timelines read the calendar through Exchange Web Services with basic authentication. The
    /// address is the EXCHANGE_EWS_URL setting (an environment variable), by default the public
    /// service.
    /// </summary>
    public static class ExchangeCalendarService
    {
        /// <summary>
        /// One client serves every call, so its connection pool is reused; the header and body that
        /// differ per call go on each HttpRequestMessage instead.
        /// </summary>
        private static readonly HttpClient HttpClient = new();
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        /// <summary>
        /// This is a property, not a field, so the variable is read on every request and a value
        /// set after startup applies to the next call.
        /// </summary>
        private static string Url =>
            Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

        /// <summary>The calendar's items that overlap from..to, recurring ones as single occurrences.</summary>
        public static List<CalendarItemType> GetCalendarItems(string userName, string password, DateTime from, DateTime to)
        {
            // ToUniversalTime treats a DateTime of Kind Unspecified as local. With a UTC+2 clock,
            // a from of 09:00 becomes StartDate 07:00Z; a Utc value passes unchanged.
            var findItem = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "t", Types),
                new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013"))),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                        new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                        new XElement(Messages + "CalendarView",
                            new XAttribute("StartDate", XmlConvert.ToString(from.ToUniversalTime(), XmlDateTimeSerializationMode.Utc)),
                            new XAttribute("EndDate", XmlConvert.ToString(to.ToUniversalTime(), XmlDateTimeSerializationMode.Utc))),
                        new XElement(Messages + "ParentFolderIds", new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar")))))));

            using var request = new HttpRequestMessage(HttpMethod.Post, Url);
            // The credentials are sent up front on every request, as base64 of "userName:password"
            // in UTF-8, so there is no challenge round trip.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));
            request.Content = new StringContent(findItem.ToString(), Encoding.UTF8, "text/xml");
            using var response = HttpClient.Send(request);
            response.EnsureSuccessStatusCode();
            var document = XDocument.Load(response.Content.ReadAsStream());

            // Errors can come inside a successful HTTP reply. If any MessageText exists at any
            // depth, the first one's text is thrown and no items are returned, even when
            // CalendarItem elements are present too.
            var error = document.Descendants(Messages + "MessageText").FirstOrDefault();
            if (error != null)
                throw new InvalidOperationException(error.Value);
            // A missing Subject or Location gives null, and a missing Categories element gives
            // null rather than an empty array. A missing IsAllDayEvent counts as false. Start and
            // End are parsed in Utc mode, so "07:00:00Z" yields 07:00 of Kind Utc.
            return document.Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
                Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.Utc),
                End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.Utc),
            }).ToList();
        }
    }
}

namespace Exchange365WS
{
    /// <summary>A calendar item as Exchange Web Services gives it; times in UTC.</summary>
    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public bool IsAllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }
}
