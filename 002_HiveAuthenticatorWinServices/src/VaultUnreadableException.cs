namespace HiveAuthenticator.Win.Services
{
    /// <summary>The vault file exists but cannot be opened (another account, another computer, or damaged).</summary>
    public sealed class VaultUnreadableException : System.Security.Cryptography.CryptographicException
    {
        /// <summary>
        /// Wraps the original failure so the cause stays available to logs while the person sees
        /// one plain sentence.
        /// </summary>
        public VaultUnreadableException(Exception inner)
            : base("The vault cannot be opened with this Windows account. It is damaged or was created by another account or computer.", inner) { }
    }
}
