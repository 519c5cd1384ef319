namespace Hive.Otp.Core;

/// <summary>Whether a token is time-based or counter-based.</summary>
public enum OtpType
{
    /// <summary>
    /// Totp is 0, which makes it the default value of the enum.
    /// </summary>
    Totp = 0,
    Hotp = 1,
}

/// <summary>
/// A token parsed from a one-time code setup link.
/// </summary>
public sealed record OtpToken
{
    public OtpType Type { get; init; } = OtpType.Totp;
    /// <summary>
    /// Base32 text kept as entered, spaces and dashes included; it is decoded again on each
    /// generation.
    /// </summary>
    public required string Secret { get; init; }
    public string Issuer { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// Defaults match the link defaults; values set directly are not range-checked here, so
    /// Generate can throw on them.
    /// </summary>
    public int Digits { get; init; } = 6;
    /// <summary>Seconds per TOTP window.</summary>
    public int Period { get; init; } = 30;
    /// <summary>SHA1, SHA256 or SHA512.</summary>
    public string Algorithm { get; init; } = "SHA1";
    /// <summary>HOTP moving factor.</summary>
    public long Counter { get; init; }
}

/// <summary>A generated code; <see cref="SecondsRemaining"/> is null for HOTP.</summary>
public readonly record struct OtpCode(string Code, int? SecondsRemaining);
