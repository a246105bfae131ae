/*
 * The report scheduler's maintenance pass. Run carries out the one maintenance task, the database
 * summary file of DatabaseBackup, and MaintenanceActive is true while it runs, so a tick that
 * starts meanwhile skips its work.
 */
namespace Persistence;

internal static class Maintenance
{
    private static int active;

    public static bool MaintenanceActive => Volatile.Read(ref active) == 1;

    public static void Run()
    {
        Interlocked.Exchange(ref active, 1);
        try
        {
            DatabaseBackup.BackupDatabase();
        }
        finally
        {
            Interlocked.Exchange(ref active, 0);
        }
    }
}
