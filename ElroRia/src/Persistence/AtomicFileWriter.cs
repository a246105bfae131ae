/*
 * Replaces a file's text so readers see either the old or the new content. It writes UTF-8 without
 * a byte order mark to a uniquely named hidden temp file in the same directory, forces it to disk,
 * then swaps it in with File.Replace or File.Move, deleting any leftover temp file on every exit.
 */
using System.Security.Cryptography;
using System.Text;

namespace Persistence;

internal static class AtomicFileWriter
{
    public static async Task WriteAllTextAtomic(string destinationPath, string text)
    {
        string destination = Path.GetFullPath(destinationPath);
        // GetDirectoryName returns null only for a root path, which has no directory to hold the
        // file.
        string directory = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("桌面路径不可用。");
        Directory.CreateDirectory(directory);
        // The temp file sits beside the destination because File.Replace needs both on the same
        // volume, and the GUID keeps concurrent writers from sharing a temp name.
        string temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            await File.WriteAllTextAsync(temporaryPath, text, new UTF8Encoding(false));
            await using (FileStream stream = new(
                temporaryPath,
                FileMode.Open,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.Asynchronous))
            {
                await stream.FlushAsync();
                // flushToDisk pushes operating system buffers to storage before the swap, so a
                // crash cannot leave the destination pointing at unwritten data.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(destination))
            {
                // File.Replace needs an existing destination, while File.Move needs it absent,
                // hence the branch.
                File.Replace(temporaryPath, destination, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, destination);
            }
        }
        finally
        {
            // After a successful swap the temp file is gone; this only removes leftovers from a
            // failed write or swap.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
