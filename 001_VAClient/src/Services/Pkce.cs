using System;
using System.Security.Cryptography;
using System.Text;

namespace VAClient.Services;

/// <summary>
/// RFC 7636 helpers for the Authorization Code + PKCE (S256) exchange.
/// </summary>
internal static class Pkce
{
    /// <summary>32 random bytes, base64url without padding — within the 43-128 char range RFC 7636 requires.</summary>
    public static string CreateVerifier() => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary><c>BASE64URL(SHA256(verifier))</c>, sent with the authorization request.</summary>
    public static string CreateChallenge(string verifier) => Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Base64 turned into base64url by dropping '=' padding and replacing '+' and '/'; 32 bytes
    /// give 43 characters.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
