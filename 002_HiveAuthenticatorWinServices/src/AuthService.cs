using Microsoft.Identity.Client;

namespace HiveAuthenticator.Win.Services
{
    /// <summary>
    /// Signs a person in with Microsoft (MSAL) and keeps an access token ready for the backend.
    ///
    /// Only a session that is really gone means a sign-in is needed. Losing the network leaves the
    /// cached account in place: <see cref="RestoreSessionAsync"/> reports what it learned and
    /// <see cref="ValidTokenAsync"/> retries on the next call, so a laptop that wakes up offline comes
    /// back on its own.
    /// </summary>
    public sealed class AuthService
    {
        /// <summary>
        /// Guards _account, _refresh and _generation together, so a renewal's generation check and
        /// a sign-out never interleave.
        /// </summary>
        private readonly object _gate = new();
        private readonly IMsalClient _msal;

        private IAccount? _account;
        /// <summary>
        /// The renewal still running, shared by every caller that arrives before it completes; null
        /// once none is pending.
        /// </summary>
        private Task<string>? _refresh;

        /// <summary>
        /// Bumps every time the session is replaced or removed. A renewal that started before
        /// <see cref="SignOutAsync"/> must not sign out a newer session.
        /// </summary>
        private int _generation;

        public AuthService(IMsalClient msal)
        {
            _msal = msal;
        }

        /// <summary>
        /// Stays true while offline: only a sign-out, or a renewal that finds the session expired,
        /// clears the account.
        /// </summary>
        public bool IsSignedIn => _account is not null;

        public string? Username => _account?.Username;

        /// <summary>True when a sign-in is stored, online or not. Does no network work.</summary>
        public async Task<bool> HasCachedAccountAsync()
        {
            try
            {
                return await _msal.CachedAccountAsync() is not null;
            }
            catch (Exception)
            {
                // Any failure reading the cache counts as no stored sign-in, so the caller offers
                // a fresh sign-in rather than an error.
                return false;
            }
        }

        /// <summary>
        /// Picks up a sign-in that was stored earlier so the app opens already signed in; no window
        /// appears when this fails. False when no account is stored or the session is gone: while
        /// offline the account stays and <see cref="ValidTokenAsync"/> retries on the next call.
        /// </summary>
        public async Task<bool> RestoreSessionAsync()
        {
            if (IsSignedIn)
            {
                return true;
            }

            IAccount? account;
            try
            {
                account = await _msal.CachedAccountAsync();
            }
            catch (Exception)
            {
                return false;
            }

            if (account is null)
            {
                return false;
            }

            // Another caller may have signed in while the cache was read; keep that account rather
            // than overwrite it.
            lock (_gate)
            {
                if (_account != null)
                {
                    return true;
                }

                _account = account;
                // A new generation lets a renewal started for an older session see that it no
                // longer owns the sign-in.
                _generation++;
            }

            // Show whether the sign-in is real rather than that an account is stored. Losing the
            // network keeps the account (the next call retries); only a dead session removes it.
            try
            {
                await ValidTokenAsync();
            }
            catch (SignInRequiredException)
            {
                return false;
            }
            catch (Exception)
            {
                // Offline: the cached account stands. Codes come back when the connection does.
            }

            // Rechecked because an expired session clears the account inside the renewal before
            // the exception arrives.
            return IsSignedIn;
        }

        /// <param name="parentWindow">The WPF window the sign-in sheet is modal to (from WindowInteropHelper.Handle).</param>
        public async Task SignInAsync(nint parentWindow)
        {
            IAccount account;
            try
            {
                account = await _msal.SignInInteractiveAsync(parentWindow);
            }
            catch (Exception ex) when (TeamErrors.IsCancellation(ex))
            {
                // Cancelling the window leaves any current session untouched; only a completed
                // sign-in replaces it.
                throw new SignInCancelledException();
            }

            lock (_gate)
            {
                _account = account;
                // Drops any renewal for the previous account, so the next caller fetches a token
                // for this one.
                _refresh = null;
                _generation++;
            }
        }

        /// <summary>
        /// Returns an access token for the backend. Concurrent callers share one request.
        /// </summary>
        /// <exception cref="SignInRequiredException">The session is gone and needs a new sign-in.</exception>
        public Task<string> ValidTokenAsync()
        {
            lock (_gate)
            {
                if (_account is null)
                {
                    return Task.FromException<string>(new SignInRequiredException());
                }

                // Reuse a renewal that is still in flight, even after the first caller stopped waiting for it.
                if (_refresh is { IsCompleted: false } pending)
                {
                    return pending;
                }

                // Runs under the lock; RenewAsync only takes the lock again after its first await,
                // so a synchronous completion does not re-enter it.
                var renewal = RenewAsync(_account, _generation);
                // A renewal that already finished is not stored, so a failed one is never handed
                // to later callers.
                _refresh = renewal.IsCompleted ? null : renewal;
                return renewal;
            }
        }

        public async Task SignOutAsync()
        {
            IAccount? account;
            lock (_gate)
            {
                account = _account;
                _account = null;
                _refresh = null;
                // Any renewal already running now carries an old generation and will not sign out
                // a later session.
                _generation++;
            }

            if (account is null)
            {
                return;
            }

            try
            {
                await _msal.RemoveAsync(account);
            }
            catch (Exception)
            {
                // The account has already been forgotten here; a failure removing it from MSAL's own
                // cache does not undo the sign-out.
            }
        }

        /// <exception cref="SignInRequiredException">Needs an interactive sign-in.</exception>
        private async Task<string> RenewAsync(IAccount account, int generation)
        {
            try
            {
                return await _msal.AcquireSilentAsync(account);
            }
            catch (Exception ex) when (TeamErrors.IsSessionExpired(ex))
            {
                // Giving up is right only when the session itself is gone. Any other failure
                // propagates and leaves the sign-in where it was.
                Task? signOut = null;
                lock (_gate)
                {
                    // Without this check, an old renewal failing after a fresh sign-in would throw
                    // away the new session. SignOutAsync clears the session under this same lock
                    // (it is reentrant), so no sign-in can land between the check and the clear.
                    if (generation == _generation)
                    {
                        signOut = SignOutAsync();
                    }
                }

                if (signOut is not null)
                {
                    await signOut;
                }

                throw new SignInRequiredException();
            }
        }
    }
}
