using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Holds the latest serialized MSAL token cache between calls. Each successful sign-in or silent
/// refresh copies it into the shared credentials object.
/// </summary>
public class Office365Authentication
{
    private readonly Office365Credentials globalCredentials;
    private byte[] serializedTokenCache;
    private const string SerializedTokenCacheFormat = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        this.globalCredentials = globalCredentials;
    }

    /// <summary>
    /// Authenticate against Office 365 and store the serialized token cache in memory, so we may do refreshes silently.
    /// Whenever our access token has expired, use RefreshTokenSilentlyAsync.
    /// </summary>
    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        IPublicClientApplication app = PublicClientApplicationBuilder
            .Create("YOUR_CLIENT_ID")
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
            .Build();

        // We want to persist the refresh token because we don't want to push the user to sign in again
        // whenever they restart the client
        app.UserTokenCache.SetAfterAccess(OnTokenCacheSerialized);
        AuthenticationResult authResult = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        // serializedTokenCache holds whatever OnTokenCacheSerialized captured during the acquire
        // call. If the cache state did not change, it keeps the value loaded at the start of
        // RefreshTokenSilentlyAsync.
        globalCredentials.SetGlobalCredentials(authResult, serializedTokenCache, SerializedTokenCacheFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        // Load the stored cache first so the before-access hook can seed the new application
        // instance with it.
        serializedTokenCache = globalCredentials.ExchangeSerializedTokenCache;

        try
        {
            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            IPublicClientApplication app = PublicClientApplicationBuilder.Create("YOUR_CLIENT_ID")
                                                                         .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
                                                                         .Build();
            // The hook must be registered before GetAccountsAsync, because that call reads the
            // cache. Without it no cached accounts are found.
            app.UserTokenCache.SetBeforeAccess(OnTokenCacheDeserialized);
            IEnumerable<IAccount> accounts = await app.GetAccountsAsync().ConfigureAwait(false);

            // We want to persist the refresh token because we don't want to push the user to sign in again
            app.UserTokenCache.SetAfterAccess(OnTokenCacheSerialized);

            // With no cached account, FirstOrDefault yields null and MSAL throws
            // MsalUiRequiredException, which leads to interactive sign-in below.
            AuthenticationResult authResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                                                       .ExecuteAsync();
            globalCredentials.SetGlobalCredentials(authResult, serializedTokenCache, SerializedTokenCacheFormat);
        }
        catch (Exception ex)
        {
            if (ex is MsalUiRequiredException)
            {
                // Interactive sign-in is required
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Other failures are logged and passed on, so the shared credentials keep their
                // previous values and the caller neither saves nor uses them as renewed.
                ApplicationLog.WriteError(ex);
                throw;
            }
        }
    }

    private void OnTokenCacheDeserialized(TokenCacheNotificationArgs args)
    {
        // Null means nothing was stored yet, so the cache stays empty and silent acquisition ends
        // up requiring interactive sign-in.
        if (serializedTokenCache != null)
        {
            try
            {
                args.TokenCache.DeserializeMsalV3(serializedTokenCache);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // Try ADAL V3 as well.. 
                try
                {
                    args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    private void OnTokenCacheSerialized(TokenCacheNotificationArgs args)
    {
        // Reserialize only when MSAL changed the cache; otherwise the previous bytes are kept.
        if (args.HasStateChanged)
        {
            serializedTokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
