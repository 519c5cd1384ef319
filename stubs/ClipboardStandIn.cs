// Stand-in for the Windows clipboard: holds the text and the extra formats written with it, and a
// sequence number that changes with every write and every clear.
namespace HiveAuthenticator.Win.Services.Stubs
{
    /// <summary>An <see cref="IClipboardHost"/> kept in memory.</summary>
    public sealed class ClipboardStandIn : IClipboardHost
    {
        public string? Text { get; private set; }

        public IReadOnlyList<KeyValuePair<string, byte[]>> Formats { get; private set; } =
            Array.Empty<KeyValuePair<string, byte[]>>();

        public uint SequenceNumber { get; private set; }

        public uint SetText(string text, IReadOnlyList<KeyValuePair<string, byte[]>> formats)
        {
            Text = text;
            Formats = formats;
            return ++SequenceNumber;
        }

        public void Clear()
        {
            Text = null;
            Formats = Array.Empty<KeyValuePair<string, byte[]>>();
            SequenceNumber++;
        }
    }
}
