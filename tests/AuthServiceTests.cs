/*
 * Drives AuthService through FakeMsal, which lets each test choose the cached account, a sign-in
 * failure and the silent-token result, and which records silent calls and removed accounts. The
 * tests fix the session rules. A restore needs a cached account whose silent token is not refused
 * as expired. A cancelled sign-in keeps the current session while other MSAL failures pass through
 * unchanged. An offline failure keeps the account. Concurrent callers share one renewal. An expiry
 * from an older renewal does not end a newer session.
 */
using HiveAuthenticator.Win.Services;
using Microsoft.Identity.Client;
using Xunit;

namespace HiveAuthenticator.Tests;

public class AuthServiceTests
{
    /// <summary>
    /// FakeAccount is a record whose other members are computed, so any two instances with the same
    /// Username compare equal.
    /// </summary>
    private static readonly IAccount Stored = new FakeAccount("stored@example.com");

    [Fact]
    public async Task SignsInAndHandsOutAnAccessToken()
    {
        var auth = new AuthService(new FakeMsal());
        await auth.SignInAsync(0);
        Assert.Equal("new@example.com", auth.Username);
        // The default Silent delegate prefixes "token-for-" to the username, which shows that the
        // token was asked for the account the sign-in returned.
        Assert.Equal("token-for-new@example.com", await auth.ValidTokenAsync());
    }

    [Fact]
    public async Task RestoresOnlyAStoredSignIn()
    {
        // Without Cached, CachedAccountAsync yields null, so there is nothing to restore.
        Assert.False(await new AuthService(new FakeMsal()).RestoreSessionAsync());
        var auth = new AuthService(new FakeMsal { Cached = Stored });
        Assert.True(await auth.RestoreSessionAsync());
        Assert.Equal("stored@example.com", auth.Username);
    }

    [Fact]
    public async Task ACancelledSignInKeepsTheCurrentSessionAndOtherFailuresPassUnchanged()
    {
        var msal = new FakeMsal { Cached = Stored };
        var auth = new AuthService(msal);
        await auth.RestoreSessionAsync();

        // An MsalClientException with the authentication_canceled code is the one case
        // TeamErrors.IsCancellation accepts.
        msal.SignInFailure = new MsalClientException("authentication_canceled");
        var cancelled = await Assert.ThrowsAsync<SignInCancelledException>(() => auth.SignInAsync(0));
        Assert.Equal(cancelled.Message, TeamErrors.Message(cancelled));
        Assert.Equal("stored@example.com", auth.Username);

        msal.SignInFailure = new MsalServiceException("invalid_client", "Bad client.");
        // Assert.Same proves that the very exception instance is rethrown, not wrapped in another
        // one.
        Assert.Same(msal.SignInFailure, await Assert.ThrowsAsync<MsalServiceException>(() => auth.SignInAsync(0)));
    }

    [Fact]
    public async Task AnExpiredSessionSignsOutAndAsksForASignIn()
    {
        // This lambda throws synchronously, so AcquireSilentAsync throws instead of returning a
        // faulted task, and AuthService must handle both forms.
        var msal = new FakeMsal { Cached = Stored, Silent = _ => throw new MsalUiRequiredException("invalid_grant", "Expired.") };
        var auth = new AuthService(msal);
        Assert.False(await auth.RestoreSessionAsync());
        Assert.False(auth.IsSignedIn);
        // The expired account is removed from MSAL exactly once.
        Assert.Equal(new[] { Stored }, msal.Removed);
        await Assert.ThrowsAsync<SignInRequiredException>(auth.ValidTokenAsync);
    }

    [Fact]
    public async Task OfflineKeepsTheAccountAndTheNextCallRetries()
    {
        // A network failure is not an expiry, so the restore still reports a session.
        var msal = new FakeMsal { Cached = Stored, Silent = _ => throw new HttpRequestException("offline") };
        var auth = new AuthService(msal);
        Assert.True(await auth.RestoreSessionAsync());
        await Assert.ThrowsAsync<HttpRequestException>(auth.ValidTokenAsync);
        Assert.True(auth.IsSignedIn);

        // Silent is settable, so the same fake now succeeds. This shows the earlier failure was
        // not cached.
        msal.Silent = account => Task.FromResult("back");
        Assert.Equal("back", await auth.ValidTokenAsync());
        Assert.Empty(msal.Removed);
    }

    [Fact]
    public async Task ConcurrentCallersShareOneRenewal()
    {
        // The uncompleted TaskCompletionSource holds the renewal open so that both calls overlap.
        var renewal = new TaskCompletionSource<string>();
        var msal = new FakeMsal { Silent = _ => renewal.Task };
        var auth = new AuthService(msal);
        await auth.SignInAsync(0);

        var first = auth.ValidTokenAsync();
        var second = auth.ValidTokenAsync();
        renewal.SetResult("shared");
        Assert.Equal(new[] { "shared", "shared" }, await Task.WhenAll(first, second));
        // Two callers, one AcquireSilentAsync call.
        Assert.Equal(1, msal.SilentCalls);

        msal.Silent = _ => Task.FromResult("fresh");
        // Once the shared renewal has finished, a new call starts a fresh renewal instead of
        // reusing the old result.
        Assert.Equal("fresh", await auth.ValidTokenAsync());
    }

    [Fact]
    public async Task ARenewalThatExpiresAfterANewSignInLeavesTheNewSession()
    {
        var renewal = new TaskCompletionSource<string>();
        var msal = new FakeMsal { Silent = _ => renewal.Task };
        var auth = new AuthService(msal);
        await auth.SignInAsync(0);
        var old = auth.ValidTokenAsync();

        // Both sign-ins return equal FakeAccount records, so the newer session cannot be told from
        // the older one by the account alone.
        await auth.SignInAsync(0);
        renewal.SetException(new MsalUiRequiredException("invalid_grant", "Expired."));
        await Assert.ThrowsAsync<SignInRequiredException>(() => old);
        Assert.True(auth.IsSignedIn);
        // The stale renewal's caller gets SignInRequiredException, but the new session stays
        // signed in and no account is removed.
        Assert.Empty(msal.Removed);
    }

    [Fact]
    public async Task SignOutForgetsTheAccount()
    {
        var msal = new FakeMsal();
        var auth = new AuthService(msal);
        await auth.SignInAsync(0);
        await auth.SignOutAsync();
        // Sign-out removes the account from MSAL once.
        Assert.Single(msal.Removed);
        Assert.False(auth.IsSignedIn);
        await Assert.ThrowsAsync<SignInRequiredException>(auth.ValidTokenAsync);
    }

    private sealed record FakeAccount(string Username) : IAccount
    {
        public string Environment => "login.example";

        /// <summary>
        /// HomeAccountId is built anew on each read from Username.
        /// </summary>
        public AccountId HomeAccountId => new(Username, Username, "tenant");
    }

    private sealed class FakeMsal : IMsalClient
    {
        public IAccount? Cached { get; init; }
        public Exception? SignInFailure { get; set; }
        public Func<IAccount, Task<string>> Silent { get; set; } = account => Task.FromResult("token-for-" + account.Username);
        public int SilentCalls { get; private set; }
        public List<IAccount> Removed { get; } = new();

        public Task<IAccount?> CachedAccountAsync() => Task.FromResult(Cached);

        /// <summary>
        /// The failure is returned as a faulted task, so it surfaces at the await, as an
        /// asynchronous MSAL call would.
        /// </summary>
        public Task<IAccount> SignInInteractiveAsync(nint parentWindow) => SignInFailure is null
            ? Task.FromResult<IAccount>(new FakeAccount("new@example.com"))
            : Task.FromException<IAccount>(SignInFailure);

        public Task<string> AcquireSilentAsync(IAccount account)
        {
            // The count rises before Silent runs, so a call whose delegate throws is still
            // counted.
            SilentCalls++;
            return Silent(account);
        }

        public Task RemoveAsync(IAccount account)
        {
            // Removed keeps every removal in order, which lets tests assert both which accounts
            // were removed and how many.
            Removed.Add(account);
            return Task.CompletedTask;
        }
    }
}
