/*
 * Holds the current Office 365 access token, its UTC expiry, the account name and the serialized
 * token cache. These are filled either from an MSAL authentication result or from values stored on
 * a timeline. The authentication code reads the cache back from here before each silent refresh.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    internal DateTimeOffset ValidUntilUtc { get; private set; }
    internal string AccessToken { get; private set; }
    internal string Email { get; private set; }
    internal byte[] ExchangeSerializedTokenCache { get; private set; }
    internal string SerializedTokenCacheFormat { get; private set; }


    public Office365Credentials(DateTimeOffset validUntilUtc,
                                string accessToken,
                                string email,
                                byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        ExchangeSerializedTokenCache = serializedTokenCache;
    }


    public Office365Credentials()
    {
    }


    public void SetGlobalCredentials(
        AuthenticationResult authResult,
        byte[] serializedTokenCache,
        string serializedTokenCacheFormat)
    {
        // ExpiresOn is converted to UTC, so ValidUntilUtc compares consistently whatever the local
        // offset.
        ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        ExchangeSerializedTokenCache = serializedTokenCache;
        AccessToken = authResult.AccessToken;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
        Email = authResult.Account.Username;
    }


    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            // A stored value that fails to parse becomes DateTimeOffset.MinValue, the earliest
            // possible expiry.
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
        }
        catch (FormatException)
        {
            ValidUntilUtc = DateTimeOffset.MinValue;
        }

        // Email is not set here and keeps any earlier value.
        AccessToken = timeline.AccessToken;
        // Rebuilds the cache as a byte array by casting each stored element to byte in order.
        ExchangeSerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
