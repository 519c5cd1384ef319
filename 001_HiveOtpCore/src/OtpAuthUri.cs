/*
 * Turns a pasted setup string into an OtpToken and reports failure through a user-facing error
 * message instead of throwing. Input without "://" is treated as a bare base32 secret. Anything
 * else must be an absolute otpauth or otpcopy URI, whose query parameters are checked one at a
 * time against OtpLimits. Both paths share CheckSecret, so a secret that Base32 cannot decode, or
 * that decodes to fewer than MinSecretBytes, is turned away before any token is built.
 */
using System;
using System.Globalization;
using System.Web;

namespace Hive.Otp.Core;

/// <summary>
/// Parser for one-time code setup links. It accepts otpauth:// and otpcopy://
/// links as well as bare base32 secrets, defaulting the missing parameters.
/// </summary>
public static class OtpAuthUri
{
    public const string NotOtpauthError =
        "This is not a two-factor setup code. Look for a QR code or link that starts with otpauth://.";

    public static bool TryParse(string raw, out OtpToken token, out string error) =>
        TryParse(raw, allowBareSecret: true, out token, out error);

    public static bool TryParse(string raw, bool allowBareSecret, out OtpToken token, out string error)
    {
        // The out token must be assigned on every failure path, and Secret is required, so a
        // placeholder with an empty secret is what callers see whenever parsing fails.
        token = new OtpToken { Secret = "" };
        error = null;
        var trimmed = (raw ?? "").Trim();

        if (!trimmed.Contains("://"))
        {
            // A bare base32 secret, typed without the link wrapper.
            if (!allowBareSecret)
            {
                error = NotOtpauthError;
                return false;
            }

            if (!CheckSecret(trimmed, out error))
            {
                return false;
            }

            // Only the secret is taken, and type, digits, period, algorithm and counter keep the
            // record defaults (TOTP, 6, 30, SHA1, 0). Inner spaces and dashes stay in the stored
            // secret and are stripped later when Base32 decodes it.
            token = new OtpToken { Secret = trimmed };
            return true;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("otpauth" or "otpcopy"))
        {
            error = NotOtpauthError;
            return false;
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        var secret = query["secret"];
        if (string.IsNullOrEmpty(secret))
        {
            error = "The URI has no secret parameter.";
            return false;
        }

        if (!CheckSecret(secret, out error))
        {
            return false;
        }

        var type = uri.Host switch
        {
            "totp" => OtpType.Totp,
            "hotp" => OtpType.Hotp,
            _ => (OtpType?)null,
        };
        if (type is null)
        {
            error = "Unsupported type: use totp or hotp.";
            return false;
        }

        var issuer = query["issuer"] ?? "";
        // The path is unescaped before the split, so "/Example:alice" becomes "Example:alice".
        // With issuer=Example the prefix matches and the label becomes "alice". With no issuer,
        // "Example" becomes the issuer. With a different issuer, the whole label is kept.
        var label = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        var colon = label.IndexOf(':');
        if (colon >= 0)
        {
            var prefix = label[..colon];
            var rest = label[(colon + 1)..];
            if (string.IsNullOrEmpty(issuer))
            {
                // Links may omit the issuer query; the label prefix stands in for it.
                issuer = prefix;
                label = rest;
            }
            else if (prefix.Trim() == issuer.Trim())
            {
                label = rest;
            }
        }

        // An absent parameter takes the fallback (6 digits, 30 seconds, counter 0), while a
        // parameter that is present but empty or non-numeric fails.
        if (!TryParseNumber(query["digits"], 6, OtpLimits.MinDigits, OtpLimits.MaxDigits, out var digits))
        {
            error = "Unsupported digits: use 6, 7 or 8.";
            return false;
        }

        if (!TryParseNumber(query["period"], 30, OtpLimits.MinPeriod, OtpLimits.MaxPeriod, out var period))
        {
            error = "Unsupported period: use 1 to 300 seconds.";
            return false;
        }

        if (!TryParseNumber(query["counter"], 0, 0, OtpLimits.MaxCounter, out var counter))
        {
            error = "The counter must be a whole number from 0 to " +
                    OtpLimits.MaxCounter.ToString(CultureInfo.InvariantCulture) + ".";
            return false;
        }

        var algorithm = (query["algorithm"] ?? "SHA1").ToUpperInvariant();
        if (!OtpLimits.IsSupportedAlgorithm(algorithm))
        {
            error = "Unsupported algorithm: use SHA1, SHA256 or SHA512.";
            return false;
        }

        // The narrowing casts cannot overflow because digits and period were range-checked above.
        token = new OtpToken
        {
            Type = type.Value,
            Secret = secret,
            Issuer = issuer,
            Label = label.Trim(),
            Digits = (int)digits,
            Period = (int)period,
            Algorithm = algorithm,
            Counter = counter,
        };
        return true;
    }

    /// <summary>Checks that a secret can actually verify a code — bad base32, or
    /// too short a key, fails here instead of at first use.</summary>
    public static bool CheckSecret(string secret, out string error)
    {
        if (!Base32.TryDecode(secret, out var bytes))
        {
            error = "The secret is not valid base32.";
            return false;
        }

        // Ten bytes is what sixteen base32 characters decode to (16 × 5 bits = 80 bits), which is
        // where the message's character count comes from.
        if (bytes.Length < OtpLimits.MinSecretBytes)
        {
            error = "The secret is too short. A setup key has at least 16 characters.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// The fallback is returned without a range check. A supplied value must parse as an
    /// invariant-culture integer within min..max inclusive.
    /// </summary>
    private static bool TryParseNumber(string s, long fallback, long min, long max, out long value)
    {
        if (s == null)
        {
            value = fallback;
            return true;
        }

        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
               && value >= min && value <= max;
    }
}
