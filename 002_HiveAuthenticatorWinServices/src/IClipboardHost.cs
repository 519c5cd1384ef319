namespace HiveAuthenticator.Win.Services
{
    /// <summary>The system clipboard as <see cref="SecureClipboard"/> uses it.</summary>
    public interface IClipboardHost
    {
        /// <summary>Changes with every write to or clear of the clipboard, by anyone.</summary>
        uint SequenceNumber { get; }

        /// <summary>Writes the text with the extra formats beside it.</summary>
        /// <returns>The sequence number after the write.</returns>
        uint SetText(string text, IReadOnlyList<KeyValuePair<string, byte[]>> formats);

        void Clear();
    }
}
