/*
 * Produces the digits for a token. Generate decodes the base32 secret and picks the moving factor:
 * the stored counter for HOTP, or the current time window for TOTP. It hands both to Truncate,
 * which HMACs the factor through Hmac and reduces the digest to the requested number of digits.
 * Base32.Decode throws on a bad secret, so tokens are expected to have passed
 * OtpAuthUri.CheckSecret. Grouped only formats a finished code for display.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace Hive.Otp.Core;

/// <summary>
/// RFC 6238 / RFC 4226 code generation.
/// </summary>
public static class OtpGenerator
{
    private static readonly DateTimeOffset Epoch = DateTimeOffset.UnixEpoch;

    public static OtpCode Generate(OtpToken token, DateTimeOffset? at = null)
    {
        var key = Base32.Decode(token.Secret);
        if (token.Type == OtpType.Hotp)
        {
            return new OtpCode(
                Truncate(key, (ulong)Math.Max(0, token.Counter), token.Digits, token.Algorithm),
                null);
        }

        var now = at ?? DateTimeOffset.UtcNow;
        var period = Math.Max(1, token.Period);
        // At Unix time 59 with a 30-second period, counter is 59 / 30 = 1 and remaining is 30 − 29
        // = 1 second.
        var unixSeconds = (ulong)(now - Epoch).TotalSeconds;
        var counter = unixSeconds / (ulong)period;
        var remaining = period - (int)(unixSeconds % (ulong)period);
        return new OtpCode(Truncate(key, counter, token.Digits, token.Algorithm), remaining);
    }

    /// <summary>HOTP at an explicit counter, for counter-based servers.</summary>
    public static string GenerateHotp(OtpToken token, long counter) =>
        Truncate(Base32.Decode(token.Secret), (ulong)Math.Max(0, counter), token.Digits, token.Algorithm);

    /// <summary>Dynamic truncation (RFC 4226 §5.3) over an HMAC of the counter.
    /// The counter is always sent as 8 big-endian bytes.</summary>
    private static string Truncate(byte[] key, ulong counter, int digits, string algorithm)
    {
        Span<byte> msg = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(msg, counter);
        // 64 bytes holds the largest digest here (SHA512). SHA1 writes 20 bytes and SHA256 writes
        // 32, so the hash is sliced by the returned length.
        Span<byte> hash = stackalloc byte[64];
        var hashLength = Hmac(algorithm, key, msg, hash);
        var digest = hash[..hashLength];
        // The offset is 0..15, so offset + 3 is at most 18 and stays inside even the 20-byte SHA1
        // digest. Clearing the top bit of the first byte keeps the 31-bit value non-negative.
        var offset = digest[^1] & 0x0F;
        var binary = ((digest[offset] & 0x7F) << 24) |
                     ((digest[offset + 1] & 0xFF) << 16) |
                     ((digest[offset + 2] & 0xFF) << 8) |
                     (digest[offset + 3] & 0xFF);

        if (digits is < OtpLimits.MinDigits or > OtpLimits.MaxDigits)
        {
            throw new ArgumentOutOfRangeException(nameof(digits), digits, "Hive OTP supports 6 to 8 digits.");
        }

        var modulus = 1;
        for (var i = 0; i < digits; i++)
        {
            modulus *= 10;
        }

        // With 6 digits, a remainder of 4321 becomes "004321", so leading zeros are kept.
        return (binary % modulus).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
    }

    /// <summary>Computes the HMAC of <paramref name="msg"/> into <paramref name="dest"/>
    /// without allocating, returning how many bytes were written.</summary>
    private static int Hmac(string algorithm, byte[] key, ReadOnlySpan<byte> msg, Span<byte> dest)
    {
        return algorithm.ToUpperInvariant() switch
        {
            "SHA1" => HMACSHA1.TryHashData(key, msg, dest, out var n) ? n : throw new CryptographicException(),
            "SHA256" => HMACSHA256.TryHashData(key, msg, dest, out var n) ? n : throw new CryptographicException(),
            "SHA512" => HMACSHA512.TryHashData(key, msg, dest, out var n) ? n : throw new CryptographicException(),
            _ => throw new NotSupportedException("Unsupported algorithm " + algorithm + ": use SHA1, SHA256 or SHA512."),
        };
    }

    /// <summary>Groups digits for display by splitting the code in half; codes
    /// shorter than six characters are returned unchanged.</summary>
    public static string Grouped(string code)
    {
        if (code.Length < OtpLimits.MinDigits)
        {
            return code;
        }

        // Odd lengths put the extra digit first: "1234567" gives half 4 and returns "1234 567".
        var half = (code.Length + 1) / 2;
        return code[..half] + " " + code[half..];
    }
}
