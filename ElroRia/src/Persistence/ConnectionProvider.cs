/*
 * Opens PostgreSQL connections with the connection string from appsettings.json beside the
 * program. The file holds plain JSON, or, once ProtectedSettingsFile has sealed it on Windows, the
 * base64 DPAPI ciphertext of that JSON; the string is read once per process.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace Persistence;

internal static class ConnectionProvider
{
    internal const string SettingsFileName = "appsettings.json";

    private static readonly Lazy<string> ConnectionString = new(ReadConnectionString);

    public static NpgsqlConnection OpenConnection()
    {
        var connection = new NpgsqlConnection(ConnectionString.Value);
        connection.Open();
        return connection;
    }

    private static string ReadConnectionString()
    {
        string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, SettingsFileName)).Trim();
        if (!text.StartsWith('{') && OperatingSystem.IsWindows())
        {
            text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
        }

        using var settings = JsonDocument.Parse(text);
        return settings.RootElement.GetProperty("ConnectionString").GetString()
            ?? throw new InvalidOperationException("ConnectionString is missing from " + SettingsFileName);
    }
}
