/*
 * Produces the PKCE code verifier and its S256 challenge: a random verifier, then the unpadded
 * base64url form of the verifier's SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace QualaTec.Infrastructure.Ek5.Auth;

public static class PkceHelper
{
    public static string GenerateCodeVerifier()
    {
        // 48 random bytes encode to exactly 64 base64url characters, with no '=' padding to trim,
        // which fits inside the 43 to 128 character range PKCE allows.
        var bytes = RandomNumberGenerator.GetBytes(48);
        return Base64UrlEncode(bytes);
    }

    public static string CreateCodeChallenge(string codeVerifier)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        return Base64UrlEncode(hash);
    }

    private static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
