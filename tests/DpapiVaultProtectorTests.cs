/*
 * Round-trips a small JSON vault through DpapiVaultProtector. It checks that the sealed bytes do
 * not contain the plaintext and that one flipped bit makes Unprotect throw.
 */
using System.Security.Cryptography;
using System.Text;
using HiveAuthenticator.Win.Services;
using Xunit;

namespace HiveAuthenticator.Tests;

public class DpapiVaultProtectorTests
{
    [Fact]
    public void ProtectsTheVaultSoThatOnlyUndamagedBytesOpen()
    {
        var protector = new DpapiVaultProtector();
        var plaintext = Encoding.UTF8.GetBytes("""{"secret":"JBSWY3DPEHPK3PXP"}""");

        var sealedBytes = protector.Protect(plaintext);
        // An IndexOf below zero means the plaintext bytes appear nowhere in the output.
        Assert.True(sealedBytes.AsSpan().IndexOf(plaintext) < 0);
        Assert.Equal(plaintext, protector.Unprotect(sealedBytes));

        // Flipping the low bit of the last byte must fail authentication rather than decrypt to
        // altered bytes.
        sealedBytes[^1] ^= 1;
        // ThrowsAny also accepts derived types such as AuthenticationTagMismatchException.
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect(sealedBytes));
    }
}
