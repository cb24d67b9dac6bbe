/*
 * Encrypts strings to bytes and back as UTF-8 with Windows DPAPI in CurrentUser scope and no extra
 * entropy. Unprotect works only under the same user account and throws CryptographicException
 * otherwise.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace QualaTec.Infrastructure.Ek5.Security;

[SupportedOSPlatform("windows")]
public static class SecureStorage
{
    public static byte[] Protect(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        return ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
    }

    public static string Unprotect(byte[] protectedBytes)
    {
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}
