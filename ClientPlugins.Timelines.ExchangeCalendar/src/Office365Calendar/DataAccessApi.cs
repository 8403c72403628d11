/*
 * Reads the signed-in mailbox's calendar in two steps: first its time-zone setting, then every
 * page of calendarView, following nextLink until a page has none. All requests go through
 * GetAsync, which adds the bearer token, adds the zone preference when one is given, and throws on
 * a non-success status. It deserializes with web defaults, so camelCase JSON maps onto the models.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Reads a mailbox's calendar from Microsoft Graph with a bearer token. The address is the
/// EXCHANGE_GRAPH_URL setting (an environment variable), by default the public service.
/// </summary>
public class DataAccessApi
{
    private const int PageSize = 50;
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("EXCHANGE_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

    /// <summary>
    /// The items that overlap from..to, every page of them, with their times in the mailbox's own
    /// time zone.
    /// </summary>
    public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
    {
        var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
        var items = new List<CalendarItem>();
        // new DateTimeOffset(from) takes the local offset unless from is Utc, so 09:00 local at
        // UTC+2 is sent as 09:00+02:00. Escaping keeps the '+' from being read as a space.
        var url = $"{BaseUrl}/me/calendarView?startDateTime={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}" +
                  $"&endDateTime={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}&$top={PageSize}";
        while (url != null)
        {
            // nextLink is an absolute address and is used as is. The Prefer header is not part of
            // it, so the header is sent again with every page.
            var page = await GetAsync<CalendarItemPage>(url, accessToken, timeZone.TimeZone).ConfigureAwait(false);
            items.AddRange(page.Value);
            url = page.NextLink;
        }
        return items.ToArray();
    }

    /// <summary>
    /// This request has no Prefer header, because its own result supplies the zone.
    /// </summary>
    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        GetAsync<Office365TimeZone>($"{BaseUrl}/me/mailboxSettings", accessToken, null);

    private static async Task<T> GetAsync<T>(string url, string accessToken, string timeZone)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (timeZone != null)
            request.Headers.TryAddWithoutValidation("Prefer", $"outlook.timezone=\"{timeZone}\"");
        using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
    }

    private class CalendarItemPage
    {
        public CalendarItem[] Value { get; set; } = [];

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
