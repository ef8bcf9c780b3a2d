/*
 * Gets Microsoft Graph access tokens through MSAL for the calendar plugin and passes each result,
 * together with the latest serialized token cache, to the shared Office365Credentials.
 * RefreshTokenSilentlyAsync first loads the saved cache into _tokenCache. It then either signs in
 * interactively or builds a client whose before-access hook loads those bytes into MSAL and whose
 * after-access hook copies changed cache state back. When silent acquisition throws
 * MsalUiRequiredException it falls back to interactive sign-in; any other error is logged and not
 * rethrown.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    // Value from app registration
    public const string ClientId = "00000000-0000-0000-0000-000000000000";

    public const string ReplyUri = "http://localhost";

    /// <summary>
    /// The same scopes are used for interactive and silent requests; offline_access is the OAuth
    /// scope that lets a refresh token be issued for later silent renewal.
    /// </summary>
    public static string[] GraphScopes = new[] { "Calendars.Read", "User.Read", "offline_access", "email" };
}

public class Office365Authentication
{
    private const string CacheSerializationFormat = "MsalV3";

    private readonly Office365Credentials _globalCredentials;
    /// <summary>
    /// Serialized MSAL cache shared by both cache hooks and handed to SetGlobalCredentials after
    /// each token acquisition.
    /// </summary>
    private byte[]? _tokenCache;

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var app = PublicClientApplicationBuilder
            .Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();
        app.UserTokenCache.SetAfterAccess(AfterAccessNotification);

        var result = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        _globalCredentials.SetGlobalCredentials(result, _tokenCache, GetType().FullName!);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            // Reloaded on every call so the before-access hook deserializes the most recently
            // saved cache, not bytes left from an earlier call.
            _tokenCache = _globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            var app = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            // Set before GetAccountsAsync so the account list is read from the stored cache;
            // without it the new client's cache is empty and no account is found.
            app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

            var accounts =
                await app
                    .GetAccountsAsync()
                    .ConfigureAwait(false);

            // Captures the cache state that the silent call below may change, such as a renewed
            // token.
            app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
            var result = await app.AcquireTokenSilent(
                AuthenticationConstants.GraphScopes,
                accounts.FirstOrDefault()
            ).ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(result, _tokenCache, GetType().FullName!);
            app = null;
        }
        catch (Exception e)
        {
            if (e is MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // Other failures are only logged, so the stored credentials stay as they were.
                ApplicationLog.WriteError(e);
            }
        }
    }

    void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        if (_tokenCache != null)
        {
            try
            {
                // The false argument keeps existing in-memory entries instead of clearing them
                // first.
                args.TokenCache.DeserializeMsalV3(_tokenCache, false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                // If the bytes are not MSAL v3 they are tried as ADAL v3; when both fail, each
                // error is logged and the cache stays unloaded.
                try
                {
                    args.TokenCache.DeserializeAdalV3(_tokenCache);
                }
                catch (Exception e2)
                {
                    ApplicationLog.WriteError(e2);
                }
            }
        }
    }

    void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // if the access operation resulted in a cache update
        if (args.HasStateChanged)
        {
            // Written only when MSAL reports a change, so read-only accesses keep the previous
            // bytes.
            _tokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
