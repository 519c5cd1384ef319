namespace HiveAuthenticator.Win.Services
{
    /// <summary>The person closed or cancelled the sign-in window.</summary>
    public sealed class SignInCancelledException : Exception
    {
        public SignInCancelledException()
            : base("Sign-in was cancelled. Sign in to see team tokens.") { }
    }
}
