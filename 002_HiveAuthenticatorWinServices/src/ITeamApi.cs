namespace HiveAuthenticator.Win.Services
{
    /// <summary>The Hive OTP service calls for team tokens.</summary>
    public interface ITeamApi
    {
        Task<List<TeamTokenSummary>> ListTokensAsync(string accessToken);

        Task<TeamCode> CodeAsync(string tokenId, string accessToken);
    }
}
