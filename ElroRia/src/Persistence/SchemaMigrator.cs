/*
 * Brings the database schema up to date at every start. Each migration is an embedded .sql file,
 * applied once, in name order, in its own transaction together with its row in schema_migrations,
 * so a second run finds nothing left to do.
 */
using Npgsql;

namespace Persistence;

internal static class SchemaMigrator
{
    public static void ApplyMigrations()
    {
        using var connection = ConnectionProvider.OpenConnection();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "CREATE TABLE IF NOT EXISTS schema_migrations(name text PRIMARY KEY, applied_at timestamptz NOT NULL DEFAULT now())";
            command.ExecuteNonQuery();
        }

        var assembly = typeof(SchemaMigrator).Assembly;
        foreach (string name in assembly.GetManifestResourceNames().Where(name => name.EndsWith(".sql")).Order(StringComparer.Ordinal))
        {
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The row is claimed first: a migration already recorded inserts nothing and is
            // skipped, and the transaction is dropped unchanged.
            command.CommandText = "INSERT INTO schema_migrations(name) VALUES (@name) ON CONFLICT DO NOTHING";
            command.Parameters.AddWithValue("@name", name);
            if (command.ExecuteNonQuery() == 0)
            {
                continue;
            }

            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            command.Parameters.Clear();
            command.CommandText = reader.ReadToEnd();
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }
}
