/*
 * Runs the program's entry points end to end: Program.Main with its command-line switches, the
 * built DLL as a child process, the maintenance pass and settings loading. Drop removes every
 * table so that migrations start from nothing. Exists then shows which tables a run created.
 * Tables lists every table that an --updated run must produce.
 */
using System.Diagnostics;
using System.Text.Json;
using ElroRia;
using Persistence;
using static TestDatabase;

public class StartTests
{
    private static readonly string[] Tables =
    [
        "erp_branches", "erp_stocktakes", "erp_stocktake_lines", "erp_inventory", "erp_products", "erp_product_variants",
        "erp_product_variant_barcodes_map", "erp_product_variant_options_mtm", "erp_product_colors", "erp_product_sizes",
        "erp_fiscal_years", "erp_settings", "auth_admin_tokens", "erp_audit_log", "permissions", "invoices", "invoice_items",
        "colors", "invoice_payments", "online_orders", "sale_returns", "sale_return_items", "store_settings", "products",
    ];

    /// <summary>
    /// to_regclass yields NULL for a name with no relation, so a missing table gives false instead
    /// of an SQL error.
    /// </summary>
    private static bool Exists(string table) => (bool)Scalar("SELECT to_regclass($1) IS NOT NULL", table)!;

    [Fact]
    public void SetupUpdate_ProtectsTheStagedSettingsFile_BeforeAnyDatabaseWork()
    {
        Drop();
        var staging = Directory.CreateTempSubdirectory().FullName;
        var settings = Path.Combine(staging, "appsettings.json");
        // The staged copy starts identical to the settings file beside the test binaries, so any
        // change to it can be detected.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), settings);

        Program.Main(["--setup-update", staging]);

        // After the switch runs, only the owner may read and write the file. Its content must be
        // unchanged, and no schema_migrations table may exist, which shows that no database work
        // happened.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(settings));
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")), File.ReadAllText(settings));
        Assert.False(Exists("schema_migrations"));
        // Without a directory argument, the switch throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Program.Main(["--setup-update"]));
        Directory.Delete(staging, true);
    }

    [Fact]
    public void Updated_CreatesEveryTableOnce()
    {
        Drop();

        Program.Main(["--updated"]);
        Assert.All(Tables, table => Assert.True(Exists(table), table));
        // This extra row lets the second run show that nothing is reseeded or recreated. If it
        // were, the counts below would not stay at 1.
        Scalar("INSERT INTO permissions(key, label, category, description) VALUES ('reports.view', 'Reports', 'reports', '')");

        // The upper-case spelling checks that the switch is matched regardless of case.
        Program.Main(["--UPDATED"]);
        Assert.Equal(1L, Scalar("SELECT count(*) FROM permissions"));
        Assert.Equal(1L, Scalar("SELECT count(*) FROM schema_migrations"));
    }

    [Fact]
    public void NormalStart_MigratesShowsTheWindowAndRunsUntilInputCloses()
    {
        Drop();
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ElroRia.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var program = Process.Start(start)!;

        // Migration must be finished by the time the program prints the QML path as its first line
        // of output.
        Assert.Contains("qt/qml/Main/Main.qml", program.StandardOutput.ReadLine());
        Assert.True(Exists("invoices"));
        // The process is still running after one second. Closing its input must then end it within
        // ten seconds with exit code 0.
        Assert.False(program.WaitForExit(1000));
        program.StandardInput.Close();
        Assert.True(program.WaitForExit(10_000));
        Assert.Equal(0, program.ExitCode);
    }

    [Fact]
    public void MaintenancePass_WritesTheSummaryFileAndEnds()
    {
        // The one-second margin absorbs file-time resolution, so a file written during the pass is
        // not dated before this bound.
        var before = DateTime.UtcNow.AddSeconds(-1);

        Maintenance.Run();

        Assert.False(Maintenance.MaintenanceActive);
        // Only the write time is checked: at least one file in the base directory must have been
        // written during the pass.
        Assert.Contains(Directory.GetFiles(AppContext.BaseDirectory), file => File.GetLastWriteTimeUtc(file) >= before);
    }

    [Fact]
    public void LoadSettings_ReturnsTheDeliverySettings()
    {
        Reset();
        Scalar("INSERT INTO store_settings(id, bot_token, chat_id) VALUES (1, $1, $2)", "123:abc", "-1001");
        Scalar("INSERT INTO erp_settings(admin_email_recipients) VALUES ($1)", "owner@example.com");

        var data = JsonDocument.Parse(new SettingsService().LoadSettings()).RootElement.GetProperty("data");

        Assert.Equal("123:abc", data.GetProperty("botToken").GetString());
        Assert.Equal("-1001", data.GetProperty("chatId").GetString());
        Assert.Equal("owner@example.com", data.GetProperty("adminEmailRecipients").GetString());
    }
}
