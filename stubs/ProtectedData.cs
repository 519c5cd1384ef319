// Stand-in for Windows' data protection API (DPAPI): System.Security.Cryptography.ProtectedData,
// compiled into the services library only when it is built off Windows, where the package's class
// throws PlatformNotSupportedException. On Windows the package's own class is used.
//
// AES-GCM under a random 256-bit key kept for the current user in a file only that user can read,
// created on first use; the entropy is bound in as associated data, so damaged data, other entropy
// or another user's key fails with CryptographicException, as DPAPI does.
namespace System.Security.Cryptography
{
    /// <summary>Protects bytes with a key that belongs to the current user.</summary>
    public static class ProtectedData
    {
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static readonly string KeyPath = IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "dpapi-stand-in",
            "current-user.key");

        /// <returns>The nonce, the tag and the ciphertext, in that order.</returns>
        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var output = new byte[NonceSize + TagSize + userData.Length];
            RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
            using var aes = new AesGcm(UserKey(), TagSize);
            aes.Encrypt(output.AsSpan(0, NonceSize), userData, output.AsSpan(NonceSize + TagSize),
                output.AsSpan(NonceSize, TagSize), optionalEntropy);
            return output;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is too short to have been protected.");
            }

            var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(UserKey(), TagSize);
            // Throws AuthenticationTagMismatchException, a CryptographicException, on any mismatch.
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plaintext, optionalEntropy);
            return plaintext;
        }

        private static byte[] UserKey()
        {
            if (!IO.File.Exists(KeyPath))
            {
                // Only compiled off Windows, where Unix file modes apply.
#pragma warning disable CA1416
                IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(KeyPath)!,
                    IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite | IO.UnixFileMode.UserExecute);
                try
                {
                    using var file = new IO.FileStream(KeyPath, new IO.FileStreamOptions
                    {
                        Mode = IO.FileMode.CreateNew,
                        Access = IO.FileAccess.Write,
                        UnixCreateMode = IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite,
                    });
#pragma warning restore CA1416
                    file.Write(RandomNumberGenerator.GetBytes(KeySize));
                }
                catch (IO.IOException) when (IO.File.Exists(KeyPath))
                {
                    // Another process created the key first; that one is used.
                }
            }

            return IO.File.ReadAllBytes(KeyPath);
        }
    }
}
