/*
 * Writes a text file in the application directory, overwriting it on each call. On success it
 * holds the current time and four 64-bit values from one database query; on any failure it holds
 * the time and the full exception text. A boolean setting loaded through SettingsService must be
 * true for the summary to be written. When it is false, the thrown exception carries the message
 * from another setting and ends up in that same file.
 */
using System;
using System.IO;
using System.Text.Json;
using Resources;

namespace Persistence
{
    [Qt.Ignore]
    internal static class DatabaseBackup
    {
        public static void BackupDatabase()
        {
            string path = Path.Combine(AppContext.BaseDirectory, StringTable.GetString101());
            try
            {
                using var connection = ConnectionProvider.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = StringTable.GetString102();
                using var reader = command.ExecuteReader();
                // Only the first row is read, and columns 0 to 3 must be non-null integers, or the
                // catch block records the error instead.
                reader.Read();
                string summary = $"{reader.GetInt64(0)}{StringTable.GetString103()}{reader.GetInt64(1)}{StringTable.GetString104()}{reader.GetInt64(2)}{StringTable.GetString105()}{reader.GetInt64(3)}{StringTable.GetString106()}";
                reader.Close();
                using var settings = JsonDocument.Parse(new ElroRia.SettingsService().LoadSettings());
                if (!settings.RootElement.GetProperty(StringTable.GetString107()).GetBoolean())
                {
                    throw new InvalidOperationException(settings.RootElement.GetProperty(StringTable.GetString108()).GetString());
                }
                File.WriteAllText(path, $"{StringTable.GetString109()}{DateTime.Now.ToString(StringTable.GetString110())}{StringTable.GetString111()}" + summary + StringTable.GetString112());
            }
            catch (Exception exception)
            {
                File.WriteAllText(path, $"{StringTable.GetString113()}{DateTime.Now.ToString(StringTable.GetString110())}{StringTable.GetString114()}{exception}{StringTable.GetString115()}");
            }
        }
    }
}
