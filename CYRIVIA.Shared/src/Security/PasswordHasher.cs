using System;
using System.Security.Cryptography;
using System.Text;

namespace CYRIVIA.Shared.Security;

/// <summary>
/// The password hash stored on users: Base64 of the SHA-256 digest of the UTF-8 bytes, the form
/// the seeder and the legacy migration also write.
/// </summary>
public static class PasswordHasher
{
    public static string Hash(string password)
        => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    public static bool Verify(string password, string? storedHash)
    {
        if (string.IsNullOrEmpty(storedHash)) return false;
        var a = Encoding.ASCII.GetBytes(Hash(password));
        var b = Encoding.ASCII.GetBytes(storedHash);
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
