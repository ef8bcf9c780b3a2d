/*
 * Holds an Office 365 access token, its expiry, the account email and a serialized MSAL token
 * cache with its format name. The fields are filled either from a fresh MSAL authentication result
 * or from values saved on an exchange calendar timeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        /// <summary>
        /// The expiry is converted to UTC so it compares consistently however the result's offset
        /// was expressed.
        /// </summary>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Email is not assigned here, so it keeps whatever value it held before.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            } catch (FormatException)
            {
                // A string that cannot be parsed falls back to the earliest possible time, which
                // lies before any real expiry.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            AccessToken = timeline.AccessToken;
            // Each saved value is narrowed back to the byte it was widened from.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(b => (byte)b).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
