namespace HiveAuthenticator.Win.Services
{
    /// <summary>When a failed list fetch is worth trying again.</summary>
    public static class RetrySchedule
    {
        /// <summary>
        /// Wait long enough that a dead backend is not hammered while someone leaves the window
        /// open all morning, and short enough that one that comes back is back within minutes.
        /// Doubling from five seconds: 5 10 20 40 80, capped at five minutes for as long as it stays down.
        /// </summary>
        public static TimeSpan Delay(int failures) => failures <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(failures, 7) - 1)));
    }
}
