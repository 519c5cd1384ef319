/*
 * Wraps an HttpClient in two backend calls: ListTokensAsync fetches the assigned tokens and
 * CodeAsync fetches one code. Both go through GetAsync, which attaches the caller's bearer token
 * and turns any non-success status into TeamApiException. CodeAsync checks the token id before
 * building the path and checks the returned code after the call. The caller supplies a fresh
 * access token on every call, because nothing here stores or renews one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HiveAuthenticator.Win.Services
{
    /// <summary>A token a member is assigned, without the secret, as returned by GET /api/tokens.</summary>
    public sealed record TeamTokenSummary(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("issuer")] string Issuer,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("digits")] int Digits,
        [property: JsonPropertyName("period")] int Period,
        [property: JsonPropertyName("algorithm")] string Algorithm)
    {
        /// <summary>
        /// Any type other than "hotp", ignoring case, counts as time-based, so "HOTP" gives false
        /// while "totp" or an empty string gives true.
        /// </summary>
        [JsonIgnore] public bool IsTotp => !string.Equals(Type, "hotp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One code. SecondsRemaining matters for TOTP.</summary>
    public sealed record TeamCode(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("secondsRemaining")] int? SecondsRemaining);

    /// <summary>A non-success response from the team API.</summary>
    public sealed class TeamApiException : Exception
    {
        public TeamApiException(int statusCode)
            : base("The team API returned HTTP " + statusCode + ".")
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    /// <summary>
    /// The two Hive OTP service calls, with bearer authentication.
    /// </summary>
    public sealed class TeamApi : ITeamApi
    {
        private readonly HttpClient _http;

        public TeamApi(HttpClient http)
        {
            _http = http;
        }

        /// <summary>
        /// When the 20-second timeout expires, the request fails with TaskCanceledException, which
        /// TeamErrors.Message reports as the offline sentence.
        /// </summary>
        public static TeamApi CreateDefault() =>
            new TeamApi(new HttpClient
            {
                BaseAddress = new Uri(BackendConfig.ApiBase),
                Timeout = TimeSpan.FromSeconds(20),
            });

        public Task<List<TeamTokenSummary>> ListTokensAsync(string accessToken) =>
            GetAsync<List<TeamTokenSummary>>("/api/tokens", accessToken);

        public async Task<TeamCode> CodeAsync(string tokenId, string accessToken)
        {
            // Token ids from ListTokensAsync are inserted into a path, so reject anything outside the
            // ASCII letters, digits, '-' and '_'.
            if (tokenId.Length == 0 || !tokenId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            {
                throw new InvalidDataException("The service sent a team token with an invalid id.");
            }

            var result = await GetAsync<TeamCode>($"/api/tokens/{tokenId}/code", accessToken);
            // A code must be 6 to 8 ASCII digits: "123456" passes, while "12345" and "12a456"
            // fail, and a null Code fails the pattern as well.
            if (result.Code is not { Length: >= 6 and <= 8 } code || !code.All(char.IsAsciiDigit))
            {
                throw new InvalidDataException("The service sent a code that is not 6 to 8 digits.");
            }

            return result;
        }

        private async Task<T> GetAsync<T>(string path, string accessToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Both directives ask caches on the way not to store or reuse responses that carry
            // codes.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };

            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // TeamErrors.Message gives 401, 403 and 404 their own sentences, and any other
                // status a generic retry line.
                throw new TeamApiException((int)response.StatusCode);
            }

            var body = await response.Content.ReadFromJsonAsync<T>();
            // A body of JSON null deserializes to null, so it becomes InvalidDataException and
            // callers never receive null.
            return body ?? throw new InvalidDataException("The service sent an empty response.");
        }
    }
}
