// Stand-in for the Hive OTP team-token service: serves the tokens assigned in tokens.txt, one setup
// link a line, and computes each code with OtpGenerator when it is asked. Any bearer token is taken
// as a member's sign-in. Start it with --urls http://127.0.0.1:5080.
using System.Net.Http.Headers;
using Hive.Otp.Core;

var tokens = new Dictionary<string, OtpToken>();
foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "tokens.txt")))
{
    if (!OtpAuthUri.TryParse(line, allowBareSecret: false, out var token, out var error))
    {
        throw new InvalidDataException("tokens.txt: " + error);
    }

    tokens.Add("token-" + (tokens.Count + 1), token);
}

var app = WebApplication.CreateBuilder(args).Build();

app.Use(async (context, next) =>
{
    if (!AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var auth) ||
        !string.Equals(auth.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) ||
        string.IsNullOrEmpty(auth.Parameter))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapGet("/api/tokens", () => tokens.Select(pair => new
{
    id = pair.Key,
    type = pair.Value.Type == OtpType.Hotp ? "hotp" : "totp",
    issuer = pair.Value.Issuer,
    label = pair.Value.Label,
    digits = pair.Value.Digits,
    period = pair.Value.Period,
    algorithm = pair.Value.Algorithm,
}));

app.MapGet("/api/tokens/{id}/code", (string id) =>
{
    if (!tokens.TryGetValue(id, out var token))
    {
        return Results.NotFound();
    }

    var code = OtpGenerator.Generate(token, DateTimeOffset.UtcNow);
    return Results.Ok(new { code = code.Code, secondsRemaining = code.SecondsRemaining });
});

app.Run();
