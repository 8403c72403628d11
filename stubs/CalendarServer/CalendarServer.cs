// Stand-in for the calendar services the parts talk to: Microsoft Graph's calendar view and mailbox
// settings, Exchange Web Services' FindItem, and Google Calendar v3's calendar list and its
// entries, events and colours. It answers on 127.0.0.1 from a JSON data file, filtering by the asked range,
// paging, and refusing a request whose credentials the data file does not hold.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    /// <summary>Every list is given in pages of at most this many items, so clients must read each page.</summary>
    public const int PageSize = 2;

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    private readonly JsonNode data;
    private readonly HttpListener listener = new();

    public CalendarServer(string dataFile, int port = 0)
    {
        data = JsonNode.Parse(File.ReadAllText(dataFile));
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>Points the parts' address settings at this server.</summary>
    public void SetAddressSettings()
    {
        Environment.SetEnvironmentVariable("EXCHANGE_GRAPH_URL", BaseUrl + "graph");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", BaseUrl + "ews");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", BaseUrl + "google/");
    }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var (status, contentType, body) = Route(context.Request);
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, string, string) Route(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var query = request.QueryString;
        var authorization = request.Headers["Authorization"] ?? "";
        var bearer = authorization.StartsWith("Bearer ") ? authorization[7..] : null;
        try
        {
            switch (segments)
            {
                case ["graph", "me", "mailboxSettings"]:
                    // Only timeZone is returned, unlike Graph's mailboxSettings, which also
                    // returns settings such as automatic replies, language and working hours.
                    return Json(new JsonObject { ["timeZone"] = GraphMailbox(bearer)["timeZone"]!.GetValue<string>() });
                case ["graph", "me", "calendarView"]:
                    return GraphCalendarView(GraphMailbox(bearer), request);
                case ["ews"] when request.HttpMethod == "POST":
                    return FindItem(authorization, request);
                case ["google", ..] when !(data["google"]!["accessTokens"]!.AsArray().Any(t => t!.GetValue<string>() == bearer)):
                    return Error(401, "Request had invalid authentication credentials.");
                case ["google", "users", "me", "calendarList"]:
                    return Page(Calendars().Select(c => c.DeepClone()), query["pageToken"], "items", c => c.AsObject().Remove("events"));
                case ["google", "users", "me", "calendarList", var id]:
                    var entry = Calendar(id)?.DeepClone();
                    entry?.AsObject().Remove("events");
                    return entry == null ? Error(404, "Not Found") : Json(entry);
                case ["google", "calendars", var id, "events"]:
                    return GoogleEvents(Calendar(id), query);
                case ["google", "colors"]:
                    // The event palette is always empty here, unlike Google, which fills both the
                    // calendar palette and the event palette.
                    return Json(new JsonObject { ["calendar"] = data["google"]!["colors"]!.DeepClone(), ["event"] = new JsonObject() });
                default:
                    return Error(404, "Not Found");
            }
        }
        catch (UnauthorizedAccessException)
        {
            return Error(401, "Unauthorized");
        }
    }

    private JsonNode GraphMailbox(string bearer) =>
        Mailboxes().FirstOrDefault(m => bearer != null && (string) m["accessToken"] == bearer) ?? throw new UnauthorizedAccessException();

    private IEnumerable<JsonNode> Mailboxes() => data["mailboxes"]?.AsArray() ?? new JsonArray();

    private IEnumerable<JsonNode> Calendars() => data["google"]!["calendars"]!.AsArray();

    private JsonNode Calendar(string id) => Calendars().FirstOrDefault(c => (string) c["id"] == id);

    /// <summary>An event's start and end as instants; an all-day event's dates are midnights in the zone given.</summary>
    private static (DateTimeOffset Start, DateTimeOffset End) Instants(JsonNode item, TimeZoneInfo zone)
    {
        DateTimeOffset Instant(string text) => (bool?) item["isAllDay"] == true
            ? new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(text, CultureInfo.InvariantCulture), zone))
            : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        return (Instant((string) item["start"]), Instant((string) item["end"]));
    }

    private static IEnumerable<JsonNode> Overlapping(JsonNode owner, TimeZoneInfo zone, DateTimeOffset from, DateTimeOffset to) =>
        owner["events"]!.AsArray().Where(e => Instants(e, zone) is var (start, end) && start < to && end > from);

    private static TimeZoneInfo Zone(JsonNode owner) => TimeZoneInfo.FindSystemTimeZoneById((string) owner["timeZone"] ?? "UTC");

    private (int, string, string) GraphCalendarView(JsonNode mailbox, HttpListenerRequest request)
    {
        var query = request.QueryString;
        // The times come in the zone that the Prefer header names, else in UTC.
        var prefer = request.Headers["Prefer"] ?? "";
        // Only a header that starts with outlook.timezone= is honoured. A header that lists other
        // preferences first falls back to UTC here, whereas Graph would still apply the zone.
        var zoneName = prefer.StartsWith("outlook.timezone=") ? prefer["outlook.timezone=".Length..].Trim('"') : "UTC";
        var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneName);
        // A page never holds more than two items, whatever $top asks, unlike Graph, which honours
        // a larger $top.
        var top = Math.Min(int.Parse(query["$top"] ?? "10"), PageSize);
        var skip = int.Parse(query["$skip"] ?? "0");
        var items = Overlapping(mailbox, Zone(mailbox), DateTimeOffset.Parse(query["startDateTime"]!, CultureInfo.InvariantCulture),
            DateTimeOffset.Parse(query["endDateTime"]!, CultureInfo.InvariantCulture)).ToList();
        JsonNode Time(DateTimeOffset instant) => new JsonObject
        {
            ["dateTime"] = TimeZoneInfo.ConvertTime(instant, zone).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            ["timeZone"] = zoneName
        };
        var page = new JsonArray(items.Skip(skip).Take(top).Select(e => Instants(e, Zone(mailbox)) is var (start, end) ? (JsonNode) new JsonObject
        {
            ["id"] = (string) e["id"],
            ["subject"] = (string) e["subject"],
            ["isAllDay"] = (bool?) e["isAllDay"] ?? false,
            ["start"] = Time(start),
            ["end"] = Time(end),
            ["location"] = new JsonObject { ["displayName"] = (string) e["location"] ?? "" },
            ["categories"] = e["categories"]?.DeepClone() ?? new JsonArray()
        } : null).ToArray());
        var result = new JsonObject { ["value"] = page };
        if (skip + top < items.Count)
        {
            var next = request.Url!.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query.AllKeys.Where(k => k != "$skip")
                .Select(k => $"{k}={Uri.EscapeDataString(query[k]!)}")) + $"&$skip={skip + top}";
            result["@odata.nextLink"] = next;
        }
        return Json(result);
    }

    private (int, string, string) FindItem(string authorization, HttpListenerRequest request)
    {
        var credentials = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2) : [];
        var mailbox = Mailboxes().FirstOrDefault(m => credentials.Length == 2 && (string) m["userName"] == credentials[0] && (string) m["password"] == credentials[1]);
        if (mailbox == null)
            return (401, "text/plain", "Unauthorized");
        // ItemShape, Traversal and the folder id are ignored, and every FindItem answers from the
        // mailbox's own events. The reply always claims IncludesLastItemInRange and has no
        // TotalItemsInView attribute, which Exchange sends.
        var view = XDocument.Load(request.InputStream).Descendants(Messages + "CalendarView").Single();
        DateTimeOffset Attribute(string name) => DateTimeOffset.Parse((string) view.Attribute(name)!, CultureInfo.InvariantCulture);
        var items = Overlapping(mailbox, Zone(mailbox), Attribute("StartDate"), Attribute("EndDate")).Select(e =>
        {
            var (start, end) = Instants(e, Zone(mailbox));
            return new XElement(Types + "CalendarItem",
                new XElement(Types + "ItemId", new XAttribute("Id", (string) e["id"])),
                new XElement(Types + "Subject", (string) e["subject"]),
                new XElement(Types + "Start", XmlConvert.ToString(start.UtcDateTime, XmlDateTimeSerializationMode.Utc)),
                new XElement(Types + "End", XmlConvert.ToString(end.UtcDateTime, XmlDateTimeSerializationMode.Utc)),
                new XElement(Types + "IsAllDayEvent", (bool?) e["isAllDay"] ?? false),
                new XElement(Types + "Location", (string) e["location"] ?? ""),
                new XElement(Types + "Categories", e["categories"]?.AsArray().Select(c => new XElement(Types + "String", (string) c))));
        });
        var response = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body", new XElement(Messages + "FindItemResponse",
                new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
                new XElement(Messages + "ResponseMessages", new XElement(Messages + "FindItemResponseMessage",
                    new XAttribute("ResponseClass", "Success"), new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder", new XAttribute("IncludesLastItemInRange", true), new XElement(Types + "Items", items)))))));
        return (200, "text/xml; charset=utf-8", response.ToString());
    }

    private (int, string, string) GoogleEvents(JsonNode calendar, System.Collections.Specialized.NameValueCollection query)
    {
        if (calendar == null)
            return Error(404, "Not Found");
        var zone = Zone(calendar);
        DateTimeOffset Bound(string name, DateTimeOffset otherwise) =>
            query[name] == null ? otherwise : DateTimeOffset.Parse(query[name]!, CultureInfo.InvariantCulture);
        var events = Overlapping(calendar, zone, Bound("timeMin", DateTimeOffset.MinValue), Bound("timeMax", DateTimeOffset.MaxValue));
        JsonNode Time(JsonNode e, string name) => (bool?) e["isAllDay"] == true
            ? new JsonObject { ["date"] = (string) e[name] }
            : new JsonObject { ["dateTime"] = DateTimeOffset.Parse((string) e[name]!, CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) };
        // singleEvents, maxResults and other parameters are ignored, and a page holds at most two
        // events, whereas Google's default page holds up to 250.
        return Page(events.Select(e => (JsonNode) new JsonObject
        {
            ["id"] = (string) e["id"],
            ["summary"] = (string) e["summary"],
            ["location"] = (string) e["location"],
            ["description"] = (string) e["description"],
            ["start"] = Time(e, "start"),
            ["end"] = Time(e, "end")
        }), query["pageToken"], "items", null);
    }

    private static (int, string, string) Page(IEnumerable<JsonNode> all, string pageToken, string name, Action<JsonNode> shape)
    {
        var list = all.ToList();
        // Page tokens here are plain item offsets, such as "2" for the second page; Google's
        // tokens are opaque strings.
        var skip = int.Parse(pageToken ?? "0");
        var items = list.Skip(skip).Take(PageSize).ToArray();
        foreach (var item in items)
            shape?.Invoke(item);
        var result = new JsonObject { [name] = new JsonArray(items) };
        if (skip + PageSize < list.Count)
            result["nextPageToken"] = (skip + PageSize).ToString();
        return Json(result);
    }

    private static (int, string, string) Json(JsonNode node) => (200, "application/json; charset=utf-8", node.ToJsonString());

    private static (int, string, string) Error(int code, string message) =>
        (code, "application/json; charset=utf-8", new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString());
}
