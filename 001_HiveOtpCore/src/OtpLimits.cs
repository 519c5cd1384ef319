using System.Collections.Generic;

namespace Hive.Otp.Core;

/// <summary>
/// Limits shared by URI parsing and generation:
/// - digits 6..8
/// - period 1..300 seconds
/// - counter 0..999999999999
/// Inputs outside these are turned away rather than silently reshaped.
/// </summary>
public static class OtpLimits
{
    public const int MinDigits = 6;
    public const int MaxDigits = 8;
    public const int MinPeriod = 1;
    public const int MaxPeriod = 300;
    /// <summary>
    /// Twelve nines, the largest value written with 12 digits.
    /// </summary>
    public const long MaxCounter = 999999999999;
    public const int MinSecretBytes = 10;

    /// <summary>The algorithms a code can be verified with.</summary>
    private static readonly HashSet<string> Algorithms = new() { "SHA1", "SHA256", "SHA512" };

    public static bool IsSupportedAlgorithm(string algorithm) =>
        algorithm is not null && Algorithms.Contains(algorithm.ToUpperInvariant());
}
