/*
 * Finds the base64 AES key for license traffic by trying sources in a fixed order: an embedded
 * assembly resource with raw key bytes, an environment variable with base64 text, then
 * DPAPI-protected files. The first source present wins, even if later ones hold a different key.
 * Every path requires 32 decoded bytes and returns base64 text in the form LicenseApiClient's
 * constructor expects. Nothing is cached, so each call repeats the search.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Persistence;

internal sealed class LicenseKeyLoader
{
    private const string EncryptionKeyEnvironmentVariable = "SYVEBEX_LICENSE_ENCRYPTION_KEY";
    private const string ProtectionPurpose = "Syvebex.Licensing.Key";
    /// <summary>
    /// Must match the entropy used when the file was protected, or Unprotect throws.
    /// </summary>
    private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes(
        "Syvebex.Licensing.TrialState.v15");
    public string LoadKey()
    {
        using Stream? key = typeof(LicenseKeyLoader).Assembly.GetManifestResourceStream(
            "Syvebex.Licensing.Key");
        // The resource holds raw bytes, not base64, so it is re-encoded below.
        if (key is not null)
        {
            using MemoryStream output = new();
            key.CopyTo(output);
            byte[] keyBytes = output.ToArray();
            if (keyBytes.Length is not 32)
            {
                throw new CryptographicException("Invalid license encryption key.");
            }

            return Convert.ToBase64String(keyBytes);
        }

        string? environmentValue = Environment.GetEnvironmentVariable(
            EncryptionKeyEnvironmentVariable);
        // A whitespace-only value counts as unset, and surrounding spaces are trimmed before
        // validation.
        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return Validate(environmentValue.Trim());
        }

        foreach (string keyFilePath in CandidateKeyFilePaths())
        {
            // DPAPI exists only on Windows, so on other systems every file is skipped and the
            // method ends in the throw.
            if (!File.Exists(keyFilePath) || !OperatingSystem.IsWindows())
            {
                continue;
            }

            byte[] protectedKey = Convert.FromBase64String(
                File.ReadAllText(keyFilePath).Trim());
            // LocalMachine scope lets any account on this machine unprotect the file, but not
            // another machine.
            byte[] rawKey = ProtectedData.Unprotect(
                protectedKey,
                ProtectionEntropy,
                DataProtectionScope.LocalMachine);
            // The unprotected bytes are UTF-8 base64 text. The first existing file either returns
            // or throws, so a corrupt first file never falls through to the second.
            return Validate(Encoding.UTF8.GetString(rawKey));
        }

        throw new InvalidOperationException("License encryption key is unavailable.");
    }

    /// <summary>
    /// The application folder is checked before the common application data folder.
    /// </summary>
    private static IEnumerable<string> CandidateKeyFilePaths()
    {
        yield return Path.Combine(
            AppContext.BaseDirectory,
            "systemtelemetry.dat");
        yield return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "Qt Dock",
            "SystemTelemetry",
            "systemtelemetry.dat");
    }

    private static string Validate(string base64Key)
    {
        // Non-base64 text throws FormatException here rather than CryptographicException.
        if (Convert.FromBase64String(base64Key).Length is not 32)
        {
            throw new CryptographicException("Invalid license encryption key.");
        }

        return base64Key;
    }
}
