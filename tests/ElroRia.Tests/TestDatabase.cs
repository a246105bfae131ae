// Test helper: empties the test database that the appsettings.json beside the tests names, migrates
// it the way the program does, and runs each test's setup SQL with its values as parameters.
using Npgsql;
using Persistence;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestDatabase
{
    public static void Drop() => Scalar("DROP SCHEMA public CASCADE; CREATE SCHEMA public");

    public static void Reset()
    {
        Drop();
        SchemaMigrator.ApplyMigrations();
    }

    /// <summary>Runs one statement with $1, $2… bound to values and returns its first column.</summary>
    public static object? Scalar(string sql, params object[] values)
    {
        using var connection = ConnectionProvider.OpenConnection();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        }

        return command.ExecuteScalar();
    }

    public static long Id(string sql, params object[] values) => Convert.ToInt64(Scalar(sql, values));
}
