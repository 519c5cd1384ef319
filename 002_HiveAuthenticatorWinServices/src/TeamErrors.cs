using System.Net.Http;
using System.Text.Json;
using Microsoft.Identity.Client;

namespace HiveAuthenticator.Win.Services
{
    /// <summary>The plain-English sentence an exception gets before it reaches a label or a dialog.</summary>
    public static class TeamErrors
    {
        /// <summary>One sentence for the offline states everywhere: loading, refreshing, startup.</summary>
        public const string Offline =
            "Can't reach the Hive OTP service. Codes come back when the connection does.";

        // MSAL errors that mean the session is gone and a new sign-in is needed.
        public static bool IsSessionExpired(Exception ex) => ex switch
        {
            MsalUiRequiredException => true,
            MsalException m => m.ErrorCode is
                "invalid_grant" or "interaction_required" or "consent_required" or "login_required",
            _ => false,
        };

        /// <summary>
        /// Only a user closing or cancelling the window; other failures reach the caller unchanged.
        /// </summary>
        public static bool IsCancellation(Exception ex) =>
            ex is MsalClientException m && m.ErrorCode == "authentication_canceled";

        /// <summary>
        /// A line to show on screen.
        /// </summary>
        public static string Message(Exception ex) => ex switch
        {
            SignInRequiredException signInRequired => signInRequired.Message,
            SignInCancelledException signInCancelled => signInCancelled.Message,
            TeamApiException { StatusCode: 401 } =>
                "The Hive OTP service did not accept the sign-in. Sign out and sign in again.",
            TeamApiException { StatusCode: 403 } =>
                "Your account has no access to team tokens.",
            TeamApiException { StatusCode: 404 } =>
                "This team token is no longer assigned to you.",
            TeamApiException t => "The Hive OTP service returned HTTP " + t.StatusCode + ". Hive OTP tries again shortly.",
            HttpRequestException or TaskCanceledException or TimeoutException => Offline,
            MsalException m when IsNetworkFailure(m) => Offline,
            MsalException m => "Sign-in failed (" + m.ErrorCode + "). Sign out and sign in again if this continues.",
            JsonException or InvalidDataException =>
                "The Hive OTP service sent a response this version cannot read. Update Hive OTP if this continues.",
            _ => "Team tokens could not be loaded: " + ex.Message,
        };

        /// <summary>
        /// A dropped connection reported through MSAL. This is transport trouble, never a signal to
        /// send the person to sign in again.
        /// </summary>
        private static bool IsNetworkFailure(MsalException m) =>
            m.InnerException is HttpRequestException or TaskCanceledException
            || m.ErrorCode is "request_timeout" or "service_not_available"
            || m.ErrorCode?.Contains("network", StringComparison.OrdinalIgnoreCase) == true;
    }
}
