namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using Finkit.ManicTime.Shared.Logging;

    using Microsoft.Identity.Client;

    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Contains authentication logic.
    /// </summary>
    public class Office365Authentication
    {
        private readonly Office365Credentials credentials;

        private byte[] tokenCache;
        private const string tokenCacheFormat = "MsalV3";

        /// <summary>
        /// Initializes a new instance of the <see cref="Office365Authentication"/> class.
        /// </summary>
        /// <param name="globalCredentials">Global credentials instance.</param>
        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.credentials = globalCredentials;
        }

        /// <summary>
        /// Authenticates the user interactively.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var application = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            application.UserTokenCache.SetAfterAccess(this.HandleAfterTokenCacheAccess);

            var authenticationResult = await application
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            this.credentials.SetGlobalCredentials(authenticationResult, this.tokenCache, tokenCacheFormat);
        }

        /// <summary>
        /// Try refresh Microsoft Graph access token silently.
        /// </summary>
        /// <param name="shouldAuthenticate">Whether to authenticate interactively instead of acquiring the token silently.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {          
            try
            {
                // try loading cached token.
                this.tokenCache = this.credentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                // Build Azure AD public client app.
                var application = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                application.UserTokenCache.SetBeforeAccess(this.HandleBeforeTokenCacheAccess);
                application.UserTokenCache.SetAfterAccess(this.HandleAfterTokenCacheAccess);

                var accounts = await application.GetAccountsAsync().ConfigureAwait(false);

                var authenticationResult = await application
                    .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

                // Authentication succeded. Expose authentication result to the rest of the application and save cached token if it changed.
                this.credentials.SetGlobalCredentials(authenticationResult, this.tokenCache, tokenCacheFormat);
            }
            catch (Exception exception)
            {
                if (exception is MsalUiRequiredException)
                {
                    // Silent authentication failed, fall back to interactive authentication.
                    await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(exception);
                    throw;
                }
            }
        }

        // called before accessing the cache
        private void HandleBeforeTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            if (this.tokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(this.tokenCache);
                }
                catch (Exception error)
                {
                    ApplicationLog.WriteError(error);

                    // try ADAL V3
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(this.tokenCache);
                    }
                    catch (Exception exception)
                    {
                        ApplicationLog.WriteError(exception);
                    }
                }
            }
        }
        
        // called after accessing the cache, store any changes
        private void HandleAfterTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            // If the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                // store the tokenCache in memory
                this.tokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
