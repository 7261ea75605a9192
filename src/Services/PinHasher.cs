using System.Security.Cryptography;

namespace ScreenLock.Services;

/// <summary>
/// Salted PBKDF2-SHA256 hashes of the unlock PIN; only the hash and salt are stored.
/// </summary>
public static class PinHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    // Slow on purpose: a stolen settings file should not give up a short PIN quickly.
    private const int Iterations = 200_000;

    public static (string Hash, string Salt) Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return (Convert.ToBase64String(Derive(pin, salt)), Convert.ToBase64String(salt));
    }

    public static bool Verify(string pin, string? hash, string? salt)
    {
        if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
        byte[] expected, saltBytes;
        try
        {
            expected = Convert.FromBase64String(hash);
            saltBytes = Convert.FromBase64String(salt);
        }
        catch (FormatException)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(Derive(pin, saltBytes), expected);
    }

    private static byte[] Derive(string pin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
}
