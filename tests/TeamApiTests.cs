/*
 * Checks TeamApi with a FakeHandler that records the request path and Authorization header and
 * answers with a fixed status and body. The tests cover the bearer header and the JSON mapping
 * into TeamTokenSummary and TeamCode. They also check the refusal of ids unfit for a path before
 * any request, the refusal of codes that are not six to eight digits, and the HTTP status carried
 * by a TeamApiException.
 */
using System.Net;
using System.Text;
using HiveAuthenticator.Win.Services;
using Xunit;

namespace HiveAuthenticator.Tests;

public class TeamApiTests
{
    [Fact]
    public async Task ListsTheTokensWithTheBearerHeader()
    {
        var handler = new FakeHandler(HttpStatusCode.OK,
            """[{"id":"t-1","type":"hotp","issuer":"Hive","label":"deploy","digits":6,"period":30,"algorithm":"SHA1"}]""");
        var tokens = await Api(handler).ListTokensAsync("abc");
        Assert.Equal(("/api/tokens", "Bearer abc"), (handler.Path, handler.Authorization));
        // The JSON keys are camel case but fill the positional record, which compares by value.
        Assert.Equal(new TeamTokenSummary("t-1", "hotp", "Hive", "deploy", 6, 30, "SHA1"), Assert.Single(tokens));
        // The type "hotp" makes IsTotp false.
        Assert.False(tokens[0].IsTotp);
    }

    [Fact]
    public async Task ReadsATokensCode()
    {
        // The code stays a string, so its leading zero survives, and seven digits are accepted.
        var handler = new FakeHandler(HttpStatusCode.OK, """{"code":"0123456","secondsRemaining":12}""");
        Assert.Equal(new TeamCode("0123456", 12), await Api(handler).CodeAsync("t_1", "abc"));
        // An underscore is allowed in an id and goes into the path unchanged.
        Assert.Equal("/api/tokens/t_1/code", handler.Path);
    }

    [Theory]
    [InlineData("")]
    [InlineData("../admin")]
    public async Task RefusesAnIdThatCannotGoIntoAPath(string id)
    {
        var handler = new FakeHandler(HttpStatusCode.OK, """{"code":"123456"}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => Api(handler).CodeAsync(id, "abc"));
        // A null Path proves the id was refused before any request was sent.
        Assert.Null(handler.Path);
    }

    /// <summary>
    /// The rows cover a code that is too short, one that is too long, one with a letter, a null
    /// code and a null body.
    /// </summary>
    [Theory]
    [InlineData("""{"code":"12345"}""")]
    [InlineData("""{"code":"123456789"}""")]
    [InlineData("""{"code":"12345a"}""")]
    [InlineData("""{"code":null}""")]
    [InlineData("null")]
    public async Task RefusesACodeThatIsNotSixToEightDigits(string body)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Api(new FakeHandler(HttpStatusCode.OK, body)).CodeAsync("t1", "abc"));
    }

    [Fact]
    public async Task ANonSuccessStatusThrowsWithTheStatusCode()
    {
        var handler = new FakeHandler(HttpStatusCode.ServiceUnavailable, "<html>down</html>");
        var ex = await Assert.ThrowsAsync<TeamApiException>(() => Api(handler).ListTokensAsync("abc"));
        // The HTML body is never read. The status alone decides the failure.
        Assert.Equal(503, ex.StatusCode);
    }

    /// <summary>
    /// BaseAddress is what the client's relative paths resolve against.
    /// </summary>
    private static TeamApi Api(HttpMessageHandler handler) =>
        new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5080") });

    private sealed class FakeHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public string? Path { get; private set; }
        public string? Authorization { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // AbsolutePath drops the host and the query, so only the route is compared.
            Path = request.RequestUri!.AbsolutePath;
            // Authorization stays null when the request sends no header.
            Authorization = request.Headers.Authorization?.ToString();
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            });
        }
    }
}
