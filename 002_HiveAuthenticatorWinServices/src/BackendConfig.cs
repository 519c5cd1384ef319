namespace HiveAuthenticator.Win.Services
{
    /// <summary>
    /// Where the Hive OTP service lives and how this app identifies itself to it.
    /// </summary>
    public static class BackendConfig
    {
        /// <summary>
        /// Must match the directory tenant the backend app is registered in; Authority is built
        /// from it.
        /// </summary>
        public const string TenantId = "YOUR-TENANT-ID";

        public const string ClientId = "YOUR-CLIENT-ID";

        public const string Authority = "https://login.microsoftonline.com/" + TenantId;

        /// <summary>The deployed backend.</summary>
        public const string ApiBase = "https://hiveauth-api.example";

        public const string SupportUrl = "https://vendor.example/en/contact";

        /// <summary>
        /// One scope, defined on the backend app: an interactive user signs in and reads codes back.
        /// </summary>
        public static readonly string[] Scopes = { "api://hiveauth/Codes.Read" };
    }
}
