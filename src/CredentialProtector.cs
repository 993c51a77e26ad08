/*
 * Protects the saved login and the cached rankings for the current Windows user (DPAPI). The scope
 * string (the device id, plus the cache's own scope) is the optional entropy, so a file copied to
 * another device id or scope does not decrypt.
 */
using System.Security.Cryptography;
using System.Text;

namespace Norrevel.Windows.Dev;

internal static class CredentialProtector
{
    /// <summary>
    /// protect=true encrypts, false decrypts; a failed decrypt throws CryptographicException.
    /// </summary>
    internal static byte[] Transform(byte[] data, string scope, bool protect)
    {
        var entropy = Encoding.UTF8.GetBytes(scope);
        return protect
            ? ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser)
            : ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
    }
}
