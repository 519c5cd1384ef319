// The example of both libraries: a one-time code from a setup link or base32 secret, or with
// --team ADDRESS the team codes from the team-token service, signed in through the sign-in stand-in.
using Hive.Otp.Core;
using HiveAuthenticator.Win.Services;
using HiveAuthenticator.Win.Services.Stubs;

// Only an exact pair of "--team" and an address takes this path. Every other argument list falls
// through to the single-argument check below.
if (args.Length == 2 && args[0] == "--team")
{
    try
    {
        // SignInStandIn signs in the current user name without a window or a network, so the
        // sign-in succeeds at once and ValidTokenAsync has a stored account to return a token for.
        var auth = new AuthService(new SignInStandIn(Environment.UserName));
        await auth.SignInAsync(0);
        var accessToken = await auth.ValidTokenAsync();
        var api = new TeamApi(new HttpClient { BaseAddress = new Uri(args[1]), Timeout = TimeSpan.FromSeconds(20) });
        string? first = null;
        foreach (var token in await api.ListTokensAsync(accessToken))
        {
            var code = await api.CodeAsync(token.Id, accessToken);
            // ??= keeps the first listed token's code, and later tokens never overwrite it.
            first ??= code.Code;
            // The tests show CodeAsync throwing InvalidDataException for a null code or one that
            // is not six to eight digits, so the null-forgiving Code! is backed by that check.
            Console.WriteLine($"{token.Issuer} ({token.Label}): {OtpGenerator.Grouped(code.Code!)}" +
                              (token.IsTotp ? $", {code.SecondsRemaining} s left" : ""));
        }

        var clipboard = new ClipboardStandIn();
        // With no tokens listed, first stays null and nothing is copied. Copy returns false when
        // the clipboard write throws.
        if (first is not null && new SecureClipboard(clipboard).Copy(first))
        {
            Console.WriteLine($"Copied {clipboard.Text} with {clipboard.Formats.Count} privacy formats; it clears itself in 30 s.");
        }

        return 0;
    }
    catch (Exception ex)
    {
        // Any failure, from sign-in, the network or parsing, becomes the single sentence
        // TeamErrors.Message picks, and the exit code is 1.
        Console.Error.WriteLine(TeamErrors.Message(ex));
        return 1;
    }
}

// Exit code 2 marks wrong usage, and 1 marks an input that did not parse.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: example \"<setup link or base32 secret>\" | --team <service address>");
    return 2;
}

if (!OtpAuthUri.TryParse(args[0], out var otp, out var error))
{
    Console.Error.WriteLine(error);
    return 1;
}

var now = OtpGenerator.Generate(otp);
// SecondsRemaining is null for HOTP codes, so only time-based codes get the countdown.
Console.WriteLine($"Issuer: {otp.Issuer}\nLabel: {otp.Label}\nCode: {OtpGenerator.Grouped(now.Code)}" +
                  (now.SecondsRemaining is { } left ? $" ({left} s left)" : ""));
return 0;
