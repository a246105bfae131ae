/*
 * Hashes and checks passwords stored as pbkdf2-sha256$iterations$base64-salt$base64-hash.
 * Verification takes the iteration count and hash length from the stored string, so hashes made
 * with other counts still verify. It returns false for any other prefix, counts outside 100,000 to
 * 2,000,000, salts under 16 bytes, hashes under 32 bytes or invalid Base64.
 */
using System;
using System.Security.Cryptography;

namespace Persistence
{
    /// <summary>Password hashes use PBKDF2-SHA256 with a random 16-byte salt.</summary>
    [Qt.Ignore]
    internal static class PasswordHasher
    {
        private const int Iterations = 210_000;

        public static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return $"pbkdf2-sha256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        public static bool VerifyPassword(string password, string stored)
        {
            try
            {
                var parts = stored.Split('$');
                if (parts.Length != 4 || parts[0] != "pbkdf2-sha256")
                    return false;
                if (!int.TryParse(parts[1], out var iterations) || iterations is < 100_000 or > 2_000_000)
                    return false;
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                if (salt.Length < 16 || expected.Length < 32)
                    return false;
                var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                // A fixed-time comparison keeps the check's duration independent of how many
                // leading bytes match.
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
