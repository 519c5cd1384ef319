namespace HiveAuthenticator.Win.Services
{
    /// <summary>
    /// Copies a team code and removes it later, unless the clipboard has moved on.
    ///
    /// A clipboard manager (or another window) may legitimately hold newer content, so the clear
    /// checks ownership first and never wipes unrelated text.
    /// </summary>
    public sealed class SecureClipboard
    {
        /// <summary>Formats that keep the copied code out of clipboard monitors, history and the cloud clipboard.</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, byte[]>>
            PrivacyFormats = new[]
            {
                new KeyValuePair<string, byte[]>(
                    "ExcludeClipboardContentFromMonitorProcessing", new byte[4]),
                new KeyValuePair<string, byte[]>(
                    "CanIncludeInClipboardHistory", BitConverter.GetBytes(0)),
                new KeyValuePair<string, byte[]>(
                    "CanUploadToCloudClipboard", BitConverter.GetBytes(0)),
            };

        public static readonly TimeSpan ClearDelay = TimeSpan.FromSeconds(30);

        private readonly IClipboardHost _host;
        private readonly Func<TimeSpan, Task> _delay;
        /// <summary>
        /// Clipboard sequence number after our last copy; null when nothing we wrote is waiting to
        /// be cleared.
        /// </summary>
        private uint? _ours;

        public SecureClipboard(IClipboardHost host, Func<TimeSpan, Task>? delay = null)
        {
            _host = host;
            _delay = delay ?? (d => Task.Delay(d));
        }

        /// <returns>False when the clipboard could not be written.</returns>
        public bool Copy(string code)
        {
            uint sequence;
            try
            {
                sequence = _host.SetText(code, PrivacyFormats);
            }
            catch (Exception)
            {
                return false;
            }

            // A later copy replaces this value, so the earlier pending clear finds a different
            // number and does nothing.
            _ours = sequence;
            // Not awaited: Copy returns at once and the clear runs after ClearDelay.
            _ = ClearLaterAsync(sequence);
            return true;
        }

        public void ClearIfOurs()
        {
            if (_ours is not { } sequence)
            {
                return;
            }

            // Cleared before the check, so a failure or foreign content still ends our claim and
            // nothing retries.
            _ours = null;
            try
            {
                // A changed sequence number means something else wrote to the clipboard since; its
                // content is kept.
                if (_host.SequenceNumber == sequence)
                {
                    _host.Clear();
                }
            }
            catch (Exception)
            {
                // Clipboard busy elsewhere; leave it as it is.
            }
        }

        private async Task ClearLaterAsync(uint sequence)
        {
            await _delay(ClearDelay);
            // Skips the clear when a newer copy or an earlier ClearIfOurs has taken over.
            if (_ours == sequence)
            {
                ClearIfOurs();
            }
        }
    }
}
