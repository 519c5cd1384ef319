/*
 * Fixes how OtpAuthUri.TryParse fills an OtpToken from a setup link's path and query, when a label
 * prefix becomes the issuer, how a bare secret is taken, and the exact error sentence for each
 * kind of bad input. The file also checks how Base32 treats retyped keys.
 */
using Hive.Otp.Core;
using Xunit;

namespace HiveAuthenticator.Tests;

public class OtpAuthUriTests
{
    [Fact]
    public void ReadsEveryParameterOfASetupLink()
    {
        // The hotp host sets the type. %20 decodes to a space in both the label and the issuer,
        // and the lower-case algorithm comes back upper-case.
        Assert.True(OtpAuthUri.TryParse(
            "otpauth://hotp/ACME%20Co:john@example.com?secret=JBFHX9CSUMMI2IFV&issuer=ACME%20Co&digits=8&period=60&algorithm=sha256&counter=42",
            out var token, out var error));
        Assert.Null(error);
        Assert.Equal(new OtpToken
        {
            Type = OtpType.Hotp, Secret = "JBFHX9CSUMMI2IFV", Issuer = "ACME Co", Label = "john@example.com",
            Digits = 8, Period = 60, Algorithm = "SHA256", Counter = 42,
        }, token);
    }

    /// <summary>
    /// In the first row, a prefix with no issuer parameter becomes the issuer. In the second, an
    /// issuer parameter that differs from the prefix leaves the whole path as the label. The third
    /// row shows the otpcopy scheme is read too.
    /// </summary>
    [Theory]
    [InlineData("otpauth://totp/GitHub:alice?secret=JBFHX9CSUMMI2IFV", "GitHub", "alice")]
    [InlineData("otpauth://totp/Old:alice?secret=JBFHX9CSUMMI2IFV&issuer=New", "New", "Old:alice")]
    [InlineData("otpcopy://totp/alice?secret=JBFHX9CSUMMI2IFV&issuer=Hive", "Hive", "alice")]
    public void TakesTheIssuerFromALabelPrefixThatStandsInForItOrMatchesIt(string link, string issuer, string label)
    {
        Assert.True(OtpAuthUri.TryParse(link, out var token, out _));
        Assert.Equal((issuer, label), (token.Issuer, token.Label));
    }

    [Fact]
    public void ReadsABareSecretWithTheDefaultsUnlessOnlyLinksAreAllowed()
    {
        // Outer whitespace is trimmed, but the inner spaces and dashes stay in Secret. Every other
        // field keeps OtpToken's default.
        Assert.True(OtpAuthUri.TryParse("  jbsw y3dp-ehpk 3pxp ", out var token, out _));
        Assert.Equal(new OtpToken { Secret = "jbsw y3dp-ehpk 3pxp" }, token);

        // With allowBareSecret false, a plain secret gets the same sentence as a link with the
        // wrong scheme.
        Assert.False(OtpAuthUri.TryParse("JBFHX9CSUMMI2IFV", allowBareSecret: false, out _, out var error));
        Assert.Equal(OtpAuthUri.NotOtpauthError, error);
    }

    /// <summary>
    /// An empty string is read as a bare secret, so it fails the base32 check, not the
    /// missing-parameter check. The digit 1 is outside the base32 alphabet, and eight characters
    /// fall short of the 16-character minimum.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/?secret=JBFHX9CSUMMI2IFV", OtpAuthUri.NotOtpauthError)]
    [InlineData("otpauth://totp/a", "The URI has no secret parameter.")]
    [InlineData("", "The secret is not valid base32.")]
    [InlineData("otpauth://totp/a?secret=JBSW1", "The secret is not valid base32.")]
    [InlineData("otpauth://totp/a?secret=JBSWY3DP", "The secret is too short. A setup key has at least 16 characters.")]
    [InlineData("otpauth://motp/a?secret=JBFHX9CSUMMI2IFV", "Unsupported type: use totp or hotp.")]
    [InlineData("otpauth://totp/a?secret=JBFHX9CSUMMI2IFV&digits=9", "Unsupported digits: use 6, 7 or 8.")]
    [InlineData("otpauth://totp/a?secret=JBFHX9CSUMMI2IFV&period=301", "Unsupported period: use 1 to 300 seconds.")]
    [InlineData("otpauth://totp/a?secret=JBFHX9CSUMMI2IFV&counter=-1", "The counter must be a whole number from 0 to 999999999999.")]
    [InlineData("otpauth://totp/a?secret=JBFHX9CSUMMI2IFV&algorithm=MD5", "Unsupported algorithm: use SHA1, SHA256 or SHA512.")]
    public void GivesEachBadInputItsOwnSentence(string raw, string sentence)
    {
        Assert.False(OtpAuthUri.TryParse(raw, out var token, out var error));
        Assert.Equal(sentence, error);
        // A failed parse hands back a token whose Secret is empty, even when the link got as far
        // as a secret.
        Assert.Equal("", token.Secret);
    }

    [Fact]
    public void Base32DecodesRetypedKeysAndRejectsAnythingElse()
    {
        // Decode ignores dashes and spaces and accepts lower case.
        Assert.Equal("12345678901234567890"u8.ToArray(), Base32.Decode("gezd-gnbv gy3t qojq gezd gnbv gy3t qojq"));
        Assert.Equal("f"u8.ToArray(), Base32.Decode("MY======"));
        // Padding may only end the input, so a letter after it makes the string invalid.
        Assert.False(Base32.IsValid("MY==A"));
        // Whitespace alone decodes to nothing. TryDecode returns false with an empty array, not
        // null.
        Assert.False(Base32.TryDecode(" ", out var none));
        Assert.Empty(none);
        // Decode throws FormatException where TryDecode returns false.
        Assert.Throws<FormatException>(() => Base32.Decode("18"));
        // CheckSecret applies the secret checks to a secret without a link.
        Assert.True(OtpAuthUri.CheckSecret("JBFHX9CSUMMI2IFV", out var error));
        Assert.Null(error);
    }
}
