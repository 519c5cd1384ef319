/*
 * Runs SecureClipboard against FakeClipboard with an injected delay, so the clearing wait ends
 * when the test says. Copy writes three privacy formats with the text. It clears only if the
 * sequence number still matches its own write, a later copy's clear supersedes an earlier one, and
 * a write that throws makes Copy return false.
 */
using HiveAuthenticator.Win.Services;
using Xunit;

namespace HiveAuthenticator.Tests;

public class SecureClipboardTests
{
    [Fact]
    public void ClearsTheCodeThirtySecondsAfterCopyingItWithThePrivacyFormats()
    {
        var host = new FakeClipboard();
        var waited = TimeSpan.Zero;
        // The delay completes at once, so the clear has already run when Copy returns.
        Assert.True(new SecureClipboard(host, delay => { waited = delay; return Task.CompletedTask; }).Copy("123456"));

        Assert.Null(host.Text);
        Assert.Equal(TimeSpan.FromSeconds(30), waited);
        Assert.Equal(
            new[] { "ExcludeClipboardContentFromMonitorProcessing", "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard" },
            host.Formats!.Select(format => format.Key));
        // Each format's value is four zero bytes.
        Assert.All(host.Formats!, format => Assert.Equal(new byte[4], format.Value));
    }

    [Fact]
    public void LeavesAClipboardThatHasMovedOn()
    {
        var host = new FakeClipboard();
        var delay = new TaskCompletionSource();
        new SecureClipboard(host, _ => delay.Task).Copy("123456");

        // This write moves the sequence number, so the pending clear sees a different number and
        // leaves the other text alone.
        host.SetText("someone else's", Array.Empty<KeyValuePair<string, byte[]>>());
        delay.SetResult();
        Assert.Equal("someone else's", host.Text);
    }

    [Fact]
    public void ALaterCopyTakesOverTheEarlierClear()
    {
        var host = new FakeClipboard();
        // next gives each Copy call its own delay, in order.
        var delays = new[] { new TaskCompletionSource(), new TaskCompletionSource() };
        var next = 0;
        var clipboard = new SecureClipboard(host, _ => delays[next++].Task);
        clipboard.Copy("111111");
        clipboard.Copy("222222");

        // The first copy's clear finds the number moved by the second write, so "222222" survives
        // until its own clear.
        delays[0].SetResult();
        Assert.Equal("222222", host.Text);
        delays[1].SetResult();
        Assert.Null(host.Text);
    }

    [Fact]
    public void ReportsAClipboardThatCannotBeWritten()
    {
        // SetText throws while Busy, and Copy reports that as false instead of throwing.
        Assert.False(new SecureClipboard(new FakeClipboard { Busy = true }).Copy("123456"));
    }

    private sealed class FakeClipboard : IClipboardHost
    {
        public bool Busy { get; init; }
        public string? Text { get; private set; }
        public IReadOnlyList<KeyValuePair<string, byte[]>>? Formats { get; private set; }
        public uint SequenceNumber { get; private set; }

        public uint SetText(string text, IReadOnlyList<KeyValuePair<string, byte[]>> formats)
        {
            if (Busy)
            {
                throw new System.Runtime.InteropServices.ExternalException("The clipboard is open in another window.");
            }

            (Text, Formats) = (text, formats);
            // Each write returns the new sequence number, as IClipboardHost.SetText promises.
            return ++SequenceNumber;
        }

        public void Clear()
        {
            Text = null;
            // Clear leaves Formats as written, which lets the first test read the formats after
            // the clear has run.
            SequenceNumber++;
        }
    }
}
