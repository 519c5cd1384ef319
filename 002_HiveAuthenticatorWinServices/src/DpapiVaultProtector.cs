using System.Security.Cryptography;
using System.Text;

namespace HiveAuthenticator.Win.Services
{
    /// <summary>
    /// Protects the vault with DPAPI, scoped to the current Windows account: only code running as that
    /// account can open the file.
    /// </summary>
    public sealed class DpapiVaultProtector : IVaultProtector
    {
        /// <summary>
        /// Changing this text makes every vault protected with the old value unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Hive Authenticator vault v1");

        public byte[] Protect(byte[] plaintext) =>
            ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

        /// <summary>
        /// Throws CryptographicException when the data was protected by another account or machine,
        /// or is damaged.
        /// </summary>
        public byte[] Unprotect(byte[] protectedData) =>
            ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
    }
}
