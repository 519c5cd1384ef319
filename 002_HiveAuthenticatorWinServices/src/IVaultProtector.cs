namespace HiveAuthenticator.Win.Services
{
    /// <summary>Encrypts the vault file's bytes so that only their owner can read them back.</summary>
    public interface IVaultProtector
    {
        byte[] Protect(byte[] plaintext);

        byte[] Unprotect(byte[] protectedData);
    }
}
