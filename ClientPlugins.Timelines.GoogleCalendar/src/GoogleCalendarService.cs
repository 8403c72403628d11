/*
 * Authorizes against Google Calendar with read-only scope and reads a user's calendars and their
 * events for a timeline. Each public call goes through GetCredentialsAsync, using the timeline key
 * as the user name under which OAuth tokens are kept in a file store, then builds a fresh
 * CalendarService and disposes it when done. Calendar colors are fetched once, on the first
 * GetCalendarEvents call while CalendarColors is null, and then passed to every event query.
 * Calendar list entries become list items with a WPF brush built from each background color.
 */
using System.Windows.Media;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Color = System.Drawing.Color;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _dataStore;
        private readonly string _secretKey;
        private readonly string _clientId;
        /// <summary>
        /// Null means the colors are not loaded yet; a caller may also set the dictionary directly,
        /// which skips the load.
        /// </summary>
        private IDictionary<string, ColorDefinition>? _calendarColors;

        public IDictionary<string, ColorDefinition>? CalendarColors { get => _calendarColors; set => _calendarColors = value; }

        public GoogleCalendarService(string keyPath)
        {
            _secretKey = AuthenticationConfiguration.SecretKey;
            _clientId = AuthenticationConfiguration.ClientId;
            // The true flag makes keyPath an absolute folder path rather than one relative to the
            // application data folder.
            _dataStore = new FileDataStore(keyPath, true);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey,
            CancellationToken cancellationToken)
        {
            try
            {
                string[] scopes = { CalendarService.Scope.CalendarReadonly };
                var clientSecrets = new ClientSecrets { ClientId = _clientId, ClientSecret = _secretKey };
                // The timeline key is passed as the user id, so each timeline keeps its own stored
                // token in _dataStore.
                return await
                    GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey,
                        cancellationToken, _dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // Sometimes credentials from client side are broken - needs to be invalidated
                throw new Exception(Resources.InvalidClientSecretsJson);
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to,
            string[] calendarIds)
        {
            // Colors load only once per instance, and later calls reuse the cached dictionary.
            if (CalendarColors is null)
                await LoadCalendarColors(timelineKey);

            using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors!)
                .ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var service = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            var calendarList = await GoogleApiService.GetCalendarListAsync(service);
            return calendarList.Items.Select(ConvertCalendarListEntryToCalendarListItem).ToArray();
        }

        private async Task LoadCalendarColors(string key)
        {
            using var service = await GetCalendarServiceAsync(key).ConfigureAwait(false);

            _calendarColors = await GoogleApiService.GetColorsAsync(service);
        }

        private System.Windows.Media.Color GetColorFromDrawingColorArgb(int intValue)
        {
            // Splits the packed ARGB integer into bytes, e.g. 0xFF336699 gives A 255, R 0x33, G
            // 0x66, B 0x99.
            var color = Color.FromArgb(intValue);
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
        {
            // CancellationToken.None means the caller cannot cancel authorization started from
            // here.
            var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = AuthenticationConfiguration.ApplicationName
            });
        }

        private GoogleCalendarListItem ConvertCalendarListEntryToCalendarListItem(CalendarListEntry entry)
        {
            // Every item starts unchecked.
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = entry.Summary,
                Id = entry.Id,
                Description = entry.Description,
                BackgroundColor = new SolidColorBrush(GetColorFromDrawingColorArgb(ColorHelper.ToArgb(entry.BackgroundColor)))
            };
        }
    }
}
