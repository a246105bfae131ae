/*
 * Holds one process-wide theme key, read from the database at startup and replaceable later
 * through ApplyTheme. Every incoming value passes through ApplyNormalized, which trims and
 * lowercases it and substitutes the default key when it is not in the allowed set; writes happen
 * under a lock.
 */
using System;
using System.Collections.Generic;

namespace ElroRia;

/// <summary>
/// Estado de tema visual compartilhado no processo.
/// </summary>
public sealed class ThemeService
{
    private static readonly HashSet<string> AllowedKeys = new()
    {
        Resources.StringTable.GetString190(),
        Resources.StringTable.GetString284(),
        Resources.StringTable.GetString285(),
        Resources.StringTable.GetString286(),
        Resources.StringTable.GetString287(),
        Resources.StringTable.GetString288(),
    };

    private static readonly object Gate = new();
    /// <summary>
    /// Starts at the fallback key, so reads before LoadFromDatabase see the default.
    /// </summary>
    private static string s_currentThemeKey = Resources.StringTable.GetString190();

    public string CurrentThemeKey() => s_currentThemeKey;

    /// <summary>Carrega preferência salva.</summary>
    [Qt.Ignore]
    internal static void LoadFromDatabase()
    {
        try
        {
            using var conn = Persistence.ConnectionProvider.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Resources.StringTable.GetString189();
            // A non-string scalar becomes null here and is then normalized like any other missing
            // value.
            string? raw = cmd.ExecuteScalar() as string;
            ApplyNormalized(raw);
        }
        catch
        {
            // Any failure opening, querying or reading falls back to the default key.
            ApplyNormalized(Resources.StringTable.GetString190());
        }
    }

    [Qt.Ignore]
    internal static bool IsKnownTheme(string? raw)
    {
        if (raw == null)
            return false;
        // Normalized exactly as in ApplyNormalized, so padded or mixed-case input matches.
        var t = raw.Trim().ToLowerInvariant();
        return AllowedKeys.Contains(t);
    }

    [Qt.Ignore]
    internal static void ApplyTheme(string? maybeKey)
    {
        ApplyNormalized(maybeKey);
    }

    private static void ApplyNormalized(string? maybeKey)
    {
        string k = (maybeKey ?? Resources.StringTable.GetString116()).Trim().ToLowerInvariant();
        if (!AllowedKeys.Contains(k))
            k = Resources.StringTable.GetString190();
        lock (Gate)
        {
            if (s_currentThemeKey == k)
                return;
            s_currentThemeKey = k;
        }
    }
}
