using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;

namespace HiveAuthenticator.Win.Services
{
    /// <summary>
    /// MSAL.NET behind the seam in AuthService: the public client app, its token cache on this PC, and
    /// the sign-in through the Windows account broker.
    /// </summary>
    public sealed class MsalClient : IMsalClient
    {
        private Task<IPublicClientApplication>? _app;

        private Task<IPublicClientApplication> AppAsync()
        {
            // A failed creation is retried on the next call instead of failing for the life of the
            // process.
            if (_app is null || _app.IsFaulted)
            {
                _app = CreateAsync();
            }

            return _app;
        }

        private static async Task<IPublicClientApplication> CreateAsync()
        {
            var app = PublicClientApplicationBuilder.Create(BackendConfig.ClientId)
                .WithAuthority(BackendConfig.Authority)
                .WithDefaultRedirectUri()
                // Windows sign-in through the OS account manager.
                .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
                {
                    Title = "Hive OTP"
                })
                .Build();

            // A cache that cannot be persisted raises here; the in-memory cache still holds the
            // session for this process. The sign-in just will not survive a restart.
            var dataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HiveAuthenticator");

            try
            {
                // The file lives under the per-user LocalApplicationData folder, one cache per
                // Windows account.
                var storage = new StorageCreationPropertiesBuilder("msal.cache", dataDirectory).Build();
                var cacheHelper = await MsalCacheHelper.CreateAsync(storage);
                cacheHelper.RegisterCache(app.UserTokenCache);
            }
            catch (MsalCachePersistenceException)
            {
                // See above: the session then lives only until the process exits.
            }

            return app;
        }

        public async Task<IAccount?> CachedAccountAsync()
        {
            var app = await AppAsync();
            var accounts = await app.GetAccountsAsync();
            // Only the first cached account is used; the app keeps one sign-in at a time.
            return accounts.FirstOrDefault();
        }

        public async Task<IAccount> SignInInteractiveAsync(nint parentWindow)
        {
            var app = await AppAsync();
            var result = await app.AcquireTokenInteractive(BackendConfig.Scopes)
                .WithParentActivityOrWindow(parentWindow)
                .WithPrompt(Prompt.SelectAccount)
                .ExecuteAsync();
            return result.Account;
        }

        public async Task<string> AcquireSilentAsync(IAccount account)
        {
            var app = await AppAsync();
            var result = await app.AcquireTokenSilent(BackendConfig.Scopes, account).ExecuteAsync();
            return result.AccessToken;
        }

        public async Task RemoveAsync(IAccount account)
        {
            var app = await AppAsync();
            // Removes the account from the persisted cache too, so the next start does not restore
            // it.
            await app.RemoveAsync(account);
        }
    }
}
