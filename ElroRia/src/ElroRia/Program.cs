/*
 * Starts the application according to its command-line flags. --setup-update protects the settings
 * file in the directory named by the next argument, then exits before any database work. Otherwise
 * migrations always run, and --updated stops right after them. A normal start runs the remaining
 * startup steps before loading the QML window and blocking until it closes.
 */
using System;
using System.Linq;
using Qt;

namespace ElroRia
{
    public class Program
    {
        internal static void Main(string[] args)
        {
            int setupIndex = Array.FindIndex(args, arg => string.Equals(arg, "--setup-update", StringComparison.OrdinalIgnoreCase));
            if (setupIndex >= 0)
            {
                if (setupIndex + 1 >= args.Length)
                {
                    throw new ArgumentException("Missing update package staging directory argument");
                }
                Persistence.ProtectedSettingsFile.ProtectSettingsFile(args[setupIndex + 1]);
                return;
            }
            Persistence.SchemaMigrator.ApplyMigrations();
            if (args.Any(arg => string.Equals(arg, "--updated", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            ThemeService.LoadFromDatabase();
            LicenseService.StartNetworkWatch();
            Persistence.DatabaseBackup.BackupDatabase();
            Persistence.ReportScheduler.Start();
            Qt.Quick.Qml.LoadFromRootModule("qt/qml/Main/Main.qml");
            Qt.Quick.Qml.WaitForExit(-1);
        }
    }
}
