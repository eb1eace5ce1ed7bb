using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VAClient.Services;

/// <summary>
/// Persists the refresh token on disk so the pilot stays signed in across launches.
/// On Windows the blob is wrapped with DPAPI (per-user scope); on macOS/Linux it
/// falls back to a plaintext file with user-only permissions (0600).
/// </summary>
public sealed class TokenStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "VelraVio", "refresh.token");

    public string? Read()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            byte[] protectedBytes = File.ReadAllBytes(_path);
            // Off Windows the file is taken as the raw UTF-8 token, matching how Save writes it
            // there.
            byte[] clear = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser)
                : protectedBytes;

            return Encoding.UTF8.GetString(clear);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Any failure to read or unprotect is treated as signed out.
            return null;
        }
    }

    public void Save(string refreshToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            byte[] clearBytes = Encoding.UTF8.GetBytes(refreshToken);

            if (OperatingSystem.IsWindows())
            {
                // CurrentUser scope means only the same Windows account can unprotect the file.
                byte[] protectedBytes = ProtectedData.Protect(clearBytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_path, protectedBytes);
            }
            else
            {
                // The file is written before its mode is set, so for a moment it has default
                // permissions.
                File.WriteAllBytes(_path, clearBytes);
                // A plaintext token must never be readable by any other account.
                File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Losing the token is not fatal; the pilot simply signs in again next launch.
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Already gone, or read-only — either way there is nothing left to revoke here.
        }
    }
}
