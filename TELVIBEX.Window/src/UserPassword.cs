using System;
using System.Security.Cryptography;
using System.Text;

namespace TELVIBEX.Window;

/// <summary>
/// Account passwords are kept as a random salt and a PBKDF2 (SHA-256) hash, never as text.
/// </summary>
public static class UserPassword
{
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static void Set(UserAccount account, string password)
    {
        ArgumentNullException.ThrowIfNull(account);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        account.PasswordSalt = Convert.ToBase64String(salt);
        account.PasswordHash = Convert.ToBase64String(Hash(password ?? "", salt));
    }

    /// <summary>
    /// An account without a password accepts only the empty password.
    /// </summary>
    public static bool Verify(UserAccount account, string password)
    {
        if (account is null)
            return false;
        password ??= "";
        if (string.IsNullOrEmpty(account.PasswordHash))
            return password.Length == 0;
        try
        {
            var salt = Convert.FromBase64String(account.PasswordSalt ?? "");
            var expected = Convert.FromBase64String(account.PasswordHash);
            return CryptographicOperations.FixedTimeEquals(Hash(password, salt), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations,
            HashAlgorithmName.SHA256, HashBytes);
}
