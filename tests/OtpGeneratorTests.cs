/*
 * Checks OtpGenerator's time-based codes for the three hash algorithms at fixed times, its
 * counter-based codes at the token's counter and at explicit ones, the seconds left in a window,
 * the six-to-eight digit range, and how Grouped splits a code.
 */
using Hive.Otp.Core;
using Xunit;

namespace HiveAuthenticator.Tests;

public class OtpGeneratorTests
{
    // The RFC 6238 test keys: ASCII "1234567890" repeated to 20, 32 and 64 bytes.
    private const string Sha1Key = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
    private const string Sha256Key = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA";
    private const string Sha512Key =
        "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNA";

    [Theory]
    [InlineData("SHA1", Sha1Key, 59, "94287082")]
    [InlineData("SHA1", Sha1Key, 1111111109, "07081804")]
    [InlineData("SHA256", Sha256Key, 59, "46119246")]
    [InlineData("SHA512", Sha512Key, 59, "90693936")]
    public void GeneratesTheRfc6238Codes(string algorithm, string secret, long unixSeconds, string expected)
    {
        var token = new OtpToken { Secret = secret, Algorithm = algorithm, Digits = 8 };
        // With the 30-second window, 59 s falls in step 1 (59 / 30 = 1), and 1111111109 s falls in
        // step 37037036.
        Assert.Equal(expected, OtpGenerator.Generate(token, DateTimeOffset.FromUnixTimeSeconds(unixSeconds)).Code);
    }

    /// <summary>
    /// At 59 s the window from 30 to 60 has 1 s left. At 60 s a new window starts with all 30 s,
    /// which shows the default period is 30.
    /// </summary>
    [Theory]
    [InlineData(59, 1)]
    [InlineData(60, 30)]
    public void CountsTheSecondsLeftInTheWindow(long unixSeconds, int remaining)
    {
        var code = OtpGenerator.Generate(new OtpToken { Secret = Sha1Key }, DateTimeOffset.FromUnixTimeSeconds(unixSeconds));
        Assert.Equal(remaining, code.SecondsRemaining);
    }

    [Fact]
    public void GeneratesRfc4226HotpAtTheTokensCounterOrAnExplicitOne()
    {
        var token = new OtpToken { Type = OtpType.Hotp, Secret = Sha1Key, Counter = 1 };
        // A time-based code at 59 s is the counter-based code at counter 1, so the six-digit HOTP
        // code is the last six digits of 94287082. Generate ignores the time for HOTP and leaves
        // SecondsRemaining null.
        Assert.Equal(new OtpCode("287082", null), OtpGenerator.Generate(token, DateTimeOffset.FromUnixTimeSeconds(59)));
        // An explicit counter overrides the token's Counter.
        Assert.Equal("520489", OtpGenerator.GenerateHotp(token, 9));
        // A negative counter still yields a code instead of throwing.
        Assert.Equal("755224", OtpGenerator.GenerateHotp(token, -3));
    }

    [Fact]
    public void RejectsDigitCountsOutsideSixToEight()
    {
        // Generate enforces the digit range itself, with an exception, apart from the parser's
        // error sentence.
        Assert.Throws<ArgumentOutOfRangeException>(() => OtpGenerator.Generate(new OtpToken { Secret = Sha1Key, Digits = 9 }));
    }

    [Theory]
    [InlineData("123456", "123 456")]
    [InlineData("1234567", "1234 567")]
    [InlineData("12345", "12345")]
    public void GroupsACodeInHalves(string code, string grouped)
    {
        // An odd length puts the extra digit in the first half (seven digits split as 4 + 3).
        // Below six digits, the code is not split.
        Assert.Equal(grouped, OtpGenerator.Grouped(code));
    }
}
