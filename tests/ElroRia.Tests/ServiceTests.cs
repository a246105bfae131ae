/*
 * Checks four services against the shared test database by parsing the JSON envelope each one
 * returns and reading its success flag or data fields. Tests that seed rows first call Reset,
 * which empties and migrates the database. The image-picker test feeds its answer through a
 * swapped Console.In and restores the original afterwards.
 */
using System.Text.Json;
using ElroRia;
using static TestDatabase;

public class ServiceTests
{
    [Fact]
    public void LoadPermissions_OrdersByCategoryThenLabel()
    {
        Reset();
        // The rows are inserted out of order, so the expected result can only come from sorting.
        Scalar("INSERT INTO permissions(key, label, category, description) VALUES ('sales.void', 'Void', 'sales', ''), ('users.edit', 'Edit users', 'admin', ''), ('sales.open', 'Open till', 'sales', '')");

        var envelope = JsonDocument.Parse(new UserAdminService().LoadPermissions()).RootElement;

        Assert.True(envelope.GetProperty("success").GetBoolean());
        // The admin category sorts before sales. Within sales, the label "Open till" sorts before
        // "Void", which puts sales.open ahead of sales.void.
        Assert.Equal(["users.edit", "sales.open", "sales.void"],
            envelope.GetProperty("data").EnumerateArray().Select(permission => permission.GetProperty("key").GetString()));
    }

    [Fact]
    public void Licence_StaysInactiveWithoutAStoredLicenceOrKey()
    {
        var service = new LicenseService();

        // Each of the three answers is checked the same way: every boolean property in it must be
        // false.
        foreach (var answer in new[] { service.ValidateStoredLicense(), service.Activate("CSTORE-TRY-0001"), service.GetRuntimeLicenseState() })
        {
            var flags = JsonDocument.Parse(answer).RootElement.EnumerateObject()
                .Where(property => property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False).ToList();
            // Without this check, Assert.All would pass on an answer that had no boolean
            // properties at all.
            Assert.NotEmpty(flags);
            Assert.All(flags, flag => Assert.Equal(JsonValueKind.False, flag.Value.ValueKind));
        }

        // The id must be 64 uppercase hex characters, and a second instance must return the same
        // value.
        Assert.Matches("^[0-9A-F]{64}$", service.GetMachineId());
        Assert.Equal(service.GetMachineId(), new LicenseService().GetMachineId());
    }

    [Fact]
    public void CurrentThemeKey_FallsBackToTheDefaultForAnUnknownTheme()
    {
        ThemeService.LoadFromDatabase();
        var loaded = new ThemeService().CurrentThemeKey();

        // An unknown, space-padded name must leave the current key equal to the one loaded from
        // the database.
        ThemeService.ApplyTheme("  no such theme ");

        Assert.NotEmpty(loaded);
        Assert.Equal(loaded, new ThemeService().CurrentThemeKey());
    }

    [Fact]
    public void PickProductImage_ReturnsThePickedFile()
    {
        var image = Path.GetTempFileName();
        var input = Console.In;
        try
        {
            // The newline ends the line that the picker reads. The temp file exists, so the path
            // points to a real file.
            Console.SetIn(new StringReader(image + "\n"));
            var picked = JsonDocument.Parse(new ProductsService().PickProductImage()).RootElement;
            Assert.Equal(image, picked.GetProperty("data").GetProperty("path").GetString());
        }
        finally
        {
            // These run even when an assertion fails, so later tests still read the real console
            // input and no temp file is left behind.
            Console.SetIn(input);
            File.Delete(image);
        }
    }
}
