using System.Security.Cryptography;
using System.Text;

namespace TaldaTo.Internal;

/// <summary>
/// RFC 7636 PKCE helpers: ~64-byte verifier (within the 43–128 char range),
/// base64url code_challenge with S256.
/// </summary>
internal static class PKCE
{
    /// <param name="byteLength">32–96 random bytes (the encoded verifier lands in 43–128 chars).</param>
    public static string GenerateCodeVerifier(int byteLength = 64)
    {
        if (byteLength is < 32 or > 96)
        {
            throw new ArgumentOutOfRangeException(nameof(byteLength), "Use 32-96 bytes (RFC 7636 §4.1).");
        }
        var bytes = new byte[byteLength];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes);
    }

    public static string ComputeCodeChallenge(string codeVerifier)
    {
        ArgumentException.ThrowIfNullOrEmpty(codeVerifier);
        return Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
    }

    /// <summary>Random base64url state value for CSRF protection.</summary>
    public static string GenerateState(int byteLength = 32)
    {
        var bytes = new byte[byteLength];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes);
    }

    public static string Base64UrlEncode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
