/*
 * Fetches calendar items and the calendar time zone setting from a data access API, first making
 * sure the shared access token stays valid for at least three more minutes. If the token is stale,
 * it is renewed by full authentication when no serialized token cache exists, and by a silent
 * refresh otherwise. When a timeline is passed in, the renewed token data is copied onto it and
 * the timeline is saved. The shared credentials object holds the token that every data request
 * reads.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
	private readonly Office365Authentication _authentication;
	private readonly Office365Credentials _globCredentials;
	private readonly TimelinesMessageClient _timelinesMessageClient;
	private readonly DataAccessApi _dataAccessApi;

	public Office365CalendarService(
		Office365Credentials globCredentials,
		Office365Authentication authentication,
		TimelinesMessageClient timelinesMessageClient,
		DataAccessApi dataAccessApi)
	{
		_globCredentials = globCredentials;
		_authentication = authentication;
		_timelinesMessageClient = timelinesMessageClient;
		_dataAccessApi = dataAccessApi;
	}

	private async Task EnsureValidTokenAsync(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
	{
		// The three-minute margin also renews a token that would expire during or just after the
		// request, not only one that has already expired.
		if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(3))
		{
			if (_globCredentials.ExchangeSerializedTokenCache == null)
				await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			else
				await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

			if (timeline != null)
				SyncTokenWithTimeline(timeline);
		}
	}

	private void SyncTokenWithTimeline(ExchangeCalendarTimeline timeline)
	{
		timeline.AccessToken = _globCredentials.AccessToken;
		timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
		// Each token cache byte is widened to an int, because the timeline stores the cache as an
		// int array.
		timeline.SerializedTokenCache = _globCredentials.ExchangeSerializedTokenCache.Select(a => (int)a).ToArray();
		timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

		// The save blocks on its result and ignores any cancellation token passed to the caller.
		var result = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
		timeline.Timestamp = result.Timestamp;
	}

	public async Task<CalendarItem[]> GetCalendarItems(
		DateTime from,
		DateTime to,
		ExchangeCalendarTimeline timeline = null)
	{
		await EnsureValidTokenAsync(timeline).ConfigureAwait(false);
		// The token is read from the shared credentials after the check, so it is the renewed
		// token if a renewal just took place.
		return await _dataAccessApi.GetCalendarItems(_globCredentials.AccessToken, from, to).ConfigureAwait(false);
	}

	public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
	{
		await EnsureValidTokenAsync(timeline).ConfigureAwait(false);
		return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
	}
}
