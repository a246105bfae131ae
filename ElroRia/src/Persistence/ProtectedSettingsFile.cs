/*
 * Protects the settings file in an update's staging folder before it is installed. On Windows its
 * JSON is sealed with DPAPI for this machine; elsewhere, where DPAPI does not exist, the file is
 * left readable and writable by its owner only. ConnectionProvider reads either form.
 */
using System.Security.Cryptography;
using System.Text;

namespace Persistence;

internal static class ProtectedSettingsFile
{
    public static void ProtectSettingsFile(string directory)
    {
        string path = Path.Combine(directory, ConnectionProvider.SettingsFileName);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return;
        }

        string text = File.ReadAllText(path).Trim();
        // Text that is not JSON was sealed by an earlier run, and sealing it twice would make it
        // unreadable.
        if (text.StartsWith('{'))
        {
            byte[] sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine);
            AtomicFileWriter.WriteAllTextAtomic(path, Convert.ToBase64String(sealedBytes)).GetAwaiter().GetResult();
        }
    }
}
