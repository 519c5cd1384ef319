/*
 * Checks the one sentence TeamErrors.Message gives each kind of failure, and the two classifiers
 * IsSessionExpired and IsCancellation over MSAL and HTTP exceptions.
 */
using System.Text.Json;
using HiveAuthenticator.Win.Services;
using Microsoft.Identity.Client;
using Xunit;

namespace HiveAuthenticator.Tests;

public class TeamErrorsTests
{
    /// <summary>
    /// Statuses 401, 403 and 404 have their own sentences, and any other status names its number. A
    /// network failure gives the Offline sentence whether it is raw, an MSAL service_not_available,
    /// or an MsalClientException wrapping an HttpRequestException. Other MSAL errors show their
    /// code, JSON errors ask for an update, and anything else appends its message.
    /// </summary>
    public static TheoryData<Exception, string> Sentences => new()
    {
        { new SignInRequiredException(), new SignInRequiredException().Message },
        { new TeamApiException(401), "The Hive OTP service did not accept the sign-in. Sign out and sign in again." },
        { new TeamApiException(403), "Your account has no access to team tokens." },
        { new TeamApiException(404), "This team token is no longer assigned to you." },
        { new TeamApiException(500), "The Hive OTP service returned HTTP 500. Hive OTP tries again shortly." },
        { new HttpRequestException("refused"), TeamErrors.Offline },
        { new MsalServiceException("service_not_available", "Down."), TeamErrors.Offline },
        { new MsalClientException("unknown", "Failed.", new HttpRequestException()), TeamErrors.Offline },
        { new MsalServiceException("invalid_client", "Bad client."), "Sign-in failed (invalid_client). Sign out and sign in again if this continues." },
        { new JsonException(), "The Hive OTP service sent a response this version cannot read. Update Hive OTP if this continues." },
        { new InvalidOperationException("Boom."), "Team tokens could not be loaded: Boom." },
    };

    [Theory]
    [MemberData(nameof(Sentences))]
    public void TurnsEachFailureIntoOneSentence(Exception ex, string sentence)
    {
        Assert.Equal(sentence, TeamErrors.Message(ex));
    }

    [Fact]
    public void TellsAnExpiredSessionAndACancellationFromOtherFailures()
    {
        // Any MsalUiRequiredException counts as expired, whatever its code. A service exception
        // counts only with invalid_grant.
        Assert.True(TeamErrors.IsSessionExpired(new MsalUiRequiredException("x", "Needs a window.")));
        Assert.True(TeamErrors.IsSessionExpired(new MsalServiceException("invalid_grant", "Expired.")));
        Assert.False(TeamErrors.IsSessionExpired(new MsalServiceException("service_not_available", "Down.")));
        Assert.False(TeamErrors.IsSessionExpired(new HttpRequestException()));

        // A cancellation needs both the MsalClientException type and the authentication_canceled
        // code. The same code on a service exception does not count, and neither does a plain
        // OperationCanceledException.
        Assert.True(TeamErrors.IsCancellation(new MsalClientException("authentication_canceled")));
        Assert.False(TeamErrors.IsCancellation(new MsalServiceException("authentication_canceled", "Not the person.")));
        Assert.False(TeamErrors.IsCancellation(new OperationCanceledException()));
    }
}
