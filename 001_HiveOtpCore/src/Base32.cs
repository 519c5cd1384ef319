using System.Collections.Generic;

namespace Hive.Otp.Core;

/// <summary>
/// RFC 4648 base32 decoder. Formatting variations are accepted because setup
/// keys are often retyped by hand: whitespace, the dashes inserted between
/// groups and lowercase letters are stripped or folded first.
/// </summary>
public static class Base32
{
    /// <summary>
    /// Each character carries 5 bits, its index in this string; 8 characters give 40 bits, exactly
    /// 5 bytes.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static bool TryDecode(string input, out byte[] bytes)
    {
        bytes = System.Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Padding is trimmed, so "=" anywhere else fails as an unknown character; leftover bits
        // below a full byte are dropped.
        var clean = input.Replace(" ", "").Replace("-", "").ToUpperInvariant().TrimEnd('=');
        var output = new List<byte>(clean.Length * 5 / 8 + 1);
        var bits = 0;
        var accumulator = 0;
        foreach (var ch in clean)
        {
            var value = Alphabet.IndexOf(ch);
            if (value < 0)
            {
                return false;
            }

            // Only the low bits matter: the byte is masked out after shifting by the unconsumed
            // count, which stays below 8.
            accumulator = (accumulator << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)((accumulator >> bits) & 0xFF));
            }
        }

        bytes = output.ToArray();
        return true;
    }

    /// <summary>
    /// Throws FormatException on empty, whitespace-only or non-base32 input; callers holding parsed
    /// tokens rely on the parser's earlier check.
    /// </summary>
    public static byte[] Decode(string input)
    {
        if (!TryDecode(input, out var bytes))
        {
            throw new System.FormatException("Not a valid base32 secret.");
        }

        return bytes;
    }

    public static bool IsValid(string input) => TryDecode(input, out _);
}
