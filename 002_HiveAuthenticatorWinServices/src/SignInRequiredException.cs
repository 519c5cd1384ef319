namespace HiveAuthenticator.Win.Services
{
    /// <summary>The session is gone and only a new interactive sign-in brings it back.</summary>
    public sealed class SignInRequiredException : Exception
    {
        public SignInRequiredException()
            : base("Your sign-in has expired. Sign in again to see team tokens.") { }
    }
}
