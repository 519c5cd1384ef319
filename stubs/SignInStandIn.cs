// Stand-in for Microsoft's sign-in service (MSAL with its Windows broker and token cache), which
// these machines cannot reach: signs in one account for the user name it is given, keeps it as the
// stored account, hands out an access token for it and forgets it on removal.
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace HiveAuthenticator.Win.Services.Stubs
{
    /// <summary>An <see cref="IMsalClient"/> that signs in without a window or a network.</summary>
    public sealed class SignInStandIn : IMsalClient
    {
        private readonly string _userName;
        private IAccount? _stored;
        private string? _accessToken;

        public SignInStandIn(string userName)
        {
            _userName = userName;
        }

        public Task<IAccount?> CachedAccountAsync() => Task.FromResult(_stored);

        public Task<IAccount> SignInInteractiveAsync(nint parentWindow)
        {
            var id = Guid.NewGuid().ToString();
            _stored = new StoredAccount(_userName, "localhost", new AccountId(id, id, "stand-in"));
            _accessToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            return Task.FromResult(_stored);
        }

        /// <exception cref="MsalUiRequiredException">The account is not the stored one.</exception>
        public Task<string> AcquireSilentAsync(IAccount account) => account == _stored && _accessToken is { } token
            ? Task.FromResult(token)
            : Task.FromException<string>(new MsalUiRequiredException("login_required", "No stored sign-in for this account."));

        public Task RemoveAsync(IAccount account)
        {
            if (account == _stored)
            {
                _stored = null;
                _accessToken = null;
            }

            return Task.CompletedTask;
        }

        private sealed record StoredAccount(string Username, string Environment, AccountId HomeAccountId) : IAccount;
    }
}
