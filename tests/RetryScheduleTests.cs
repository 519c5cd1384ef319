/*
 * Checks RetrySchedule.Delay. It returns no wait before any failure and 5 s after the first,
 * doubling after each further failure. Seven failures would double to 5 × 2⁶ = 320 s but are
 * capped at 300 s.
 */
using HiveAuthenticator.Win.Services;
using Xunit;

namespace HiveAuthenticator.Tests;

public class RetryScheduleTests
{
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 5)]
    [InlineData(2, 10)]
    [InlineData(7, 300)]
    public void DoublesFromFiveSecondsUpToFiveMinutes(int failures, int seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), RetrySchedule.Delay(failures));
    }
}
