using Microsoft.Identity.Client;

namespace HiveAuthenticator.Win.Services
{
    /// <summary>
    /// The seam between <see cref="AuthService"/> and MSAL, so the session logic runs without a
    /// sign-in window or a token cache.
    /// </summary>
    public interface IMsalClient
    {
        /// <summary>The stored sign-in, or null when there is none.</summary>
        Task<IAccount?> CachedAccountAsync();

        /// <param name="parentWindow">The window the sign-in sheet is modal to.</param>
        Task<IAccount> SignInInteractiveAsync(nint parentWindow);

        /// <summary>An access token for the backend without showing a window.</summary>
        Task<string> AcquireSilentAsync(IAccount account);

        Task RemoveAsync(IAccount account);
    }
}
