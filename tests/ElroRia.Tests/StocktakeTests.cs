/*
 * Exercises the StocktakeService session workflow: start a count for a branch, record quantities
 * by scan or by typing, then complete or cancel. xUnit builds a new instance for every test, so
 * each test gets a freshly reset and seeded database. Ok asserts that an envelope succeeded and
 * returns its data. Refused asserts that it failed. The fields keep the seeded branch and the two
 * countable variants for later lookups.
 */
using System.Text.Json;
using ElroRia;
using static TestDatabase;

public class StocktakeTests
{
    private readonly StocktakeService service = new();
    private readonly int branch;
    /// <summary>
    /// medium starts with 2 in stock, and large with 1 plus a barcode.
    /// </summary>
    private readonly long medium;
    private readonly long large;

    /// <summary>
    /// One branch holding two active variants of an active product, plus an inactive variant and
    /// a variant of an inactive product that a count must leave out.
    /// </summary>
    public StocktakeTests()
    {
        Reset();
        branch = (int)Id("INSERT INTO erp_branches(name, is_active) VALUES ('Main', true) RETURNING branch_id");
        var shirt = Id("INSERT INTO erp_products(name, sku, is_active) VALUES ('Shirt', 'SH', true) RETURNING product_id");
        var retired = Id("INSERT INTO erp_products(name, is_active) VALUES ('Retired', false) RETURNING product_id");
        // branch is already set at this point, and Variant needs it for the inventory row.
        medium = Variant(shirt, "SH-M", true, 2);
        large = Variant(shirt, "SH-L", true, 1);
        // Both of these variants have stock, but a count must skip them: one is inactive and the
        // other belongs to an inactive product.
        Variant(shirt, "SH-XL", false, 5);
        Variant(retired, "RT-1", true, 5);
        // This gives large a second code besides its SKU, so scanning by barcode can be tested.
        Scalar("INSERT INTO erp_product_variant_barcodes_map(variant_id, barcode) VALUES ($1, '6290000000027')", large);
        Scalar("INSERT INTO erp_fiscal_years(is_current) VALUES (true)");
    }

    private long Variant(long product, string sku, bool active, int quantity)
    {
        // Every seeded variant gets an inventory row at the one branch, which is the stock a
        // session counts against.
        var variant = Id("INSERT INTO erp_product_variants(product_id, sku, is_active) VALUES ($1, $2, $3) RETURNING variant_id", product, sku, active);
        Scalar("INSERT INTO erp_inventory(branch_id, variant_id, quantity) VALUES ($1, $2, $3)", branch, variant, quantity);
        return variant;
    }

    private static JsonElement Ok(string envelope)
    {
        var root = JsonDocument.Parse(envelope).RootElement;
        // The envelope is passed as the message, so a failure shows the service's full answer.
        Assert.True(root.GetProperty("success").GetBoolean(), envelope);
        return root.GetProperty("data");
    }

    private static void Refused(string envelope) => Assert.False(JsonDocument.Parse(envelope).RootElement.GetProperty("success").GetBoolean());

    private int Start() => (int)Ok(service.StartStocktake(branch, null)).GetProperty("id").GetInt64();

    /// <summary>
    /// The lines are those StartStocktake created, found by session and variant, so tests can
    /// address a line by its id.
    /// </summary>
    private static int LineOf(int stocktake, long variant) =>
        (int)Id("SELECT line_id FROM erp_stocktake_lines WHERE stocktake_id = $1 AND variant_id = $2", stocktake, variant);

    private static string Status(int stocktake) => (string)Scalar("SELECT status FROM erp_stocktakes WHERE stocktake_id = $1", stocktake)!;

    [Fact]
    public void CountByScanAndTyping_ThenComplete_SetsBranchStock()
    {
        var started = Ok(service.StartStocktake(branch, "  late shift "));
        var stocktake = (int)started.GetProperty("id").GetInt64();
        // Only the two active variants of the active product get lines. SH-XL and RT-1 are left
        // out.
        Assert.Equal(2, started.GetProperty("lineCount").GetInt32());
        // The notes are stored with their surrounding spaces trimmed.
        Assert.Equal("late shift", Scalar("SELECT notes FROM erp_stocktakes WHERE stocktake_id = $1", stocktake));

        // The padded SKU still matches. The first scan brings the count to 1.
        Assert.Equal(1, Ok(service.ScanItem(stocktake, " SH-M ")).GetProperty("quantity").GetInt32());
        Assert.Equal(1, Ok(service.ScanItem(stocktake, "6290000000027")).GetProperty("quantity").GetInt32());
        // A typed quantity replaces the count rather than adding to it: medium goes from 1 scanned
        // to 2.
        Ok(service.SetLineQuantity(stocktake, LineOf(stocktake, medium), 2));

        // The counts now match stock (medium 2, large 1), so completion reports zero adjustments
        // and leaves those quantities unchanged.
        var completed = Ok(service.CompleteStocktake(stocktake, false, 7));

        Assert.Equal(0, completed.GetProperty("adjustments").GetInt32());
        Assert.False(completed.GetProperty("ownerNotified").GetBoolean());
        Assert.Equal("completed", Status(stocktake));
        Assert.Equal(2, Scalar("SELECT quantity FROM erp_inventory WHERE variant_id = $1", medium));
        Assert.Equal(1, Scalar("SELECT quantity FROM erp_inventory WHERE variant_id = $1", large));
        // A completed session cannot be completed a second time.
        Refused(service.CompleteStocktake(stocktake, false, 7));
        // Ordering by action descending puts "started" before "completed". Only the completion row
        // carries actor 7; for the start row, COALESCE turns the NULL actor into an empty suffix.
        Assert.Equal("stocktake.started,stocktake.completed:7", Scalar(
            "SELECT string_agg(action || COALESCE(':' || actor_id, ''), ',' ORDER BY action DESC) FROM erp_audit_log WHERE entity_id = $1", (long)stocktake));
    }

    [Fact]
    public void Cancel_ClosesTheSessionOnce_AndToCounting()
    {
        var stocktake = Start();

        Ok(service.CancelStocktake(stocktake));

        Assert.Equal("cancelled", Status(stocktake));
        // Cancelling writes exactly one audit row, and that row has no actor.
        Assert.Equal(1L, Scalar("SELECT count(*) FROM erp_audit_log WHERE action = 'stocktake.cancelled' AND actor_id IS NULL"));
        // Once a session is cancelled, cancelling, scanning and typing are all refused.
        Refused(service.CancelStocktake(stocktake));
        Refused(service.ScanItem(stocktake, "SH-M"));
        Refused(service.SetLineQuantity(stocktake, LineOf(stocktake, medium), 2));
    }

    [Fact]
    public void Start_IsRefusedForABadBranch_ASecondSession_AndABranchWithoutStock()
    {
        // Branch id 0 is refused.
        Refused(service.StartStocktake(0, null));

        Start();
        // A second session on a branch whose first session is still in progress is refused.
        Refused(service.StartStocktake(branch, null));

        var empty = (int)Id("INSERT INTO erp_branches(name, is_active) VALUES ('Empty', true) RETURNING branch_id");
        // A branch with no inventory is refused, and no session row is left behind.
        Refused(service.StartStocktake(empty, null));
        Assert.Equal(0L, Scalar("SELECT count(*) FROM erp_stocktakes WHERE branch_id = $1", (long)empty));
    }

    [Fact]
    public void ScanAndTyping_RefuseBlankAndUnknownCodes_NegativeCounts_AndLinesOfAnotherSession()
    {
        var stocktake = Start();

        Refused(service.ScanItem(stocktake, "   "));
        Refused(service.ScanItem(stocktake, "NO-SUCH-CODE"));
        Refused(service.SetLineQuantity(stocktake, LineOf(stocktake, medium), -1));

        // This completed session is inserted directly. Setting a line of the first session through
        // its id must fail.
        var other = (int)Id("INSERT INTO erp_stocktakes(branch_id, status) VALUES ($1, 'completed') RETURNING stocktake_id", (long)branch);
        Refused(service.SetLineQuantity(other, LineOf(stocktake, medium), 3));
        // A sum of zero shows that none of the refused calls changed any count.
        Assert.Equal(0L, Scalar("SELECT sum(scanned_qty) FROM erp_stocktake_lines"));
    }

    [Fact]
    public void Scan_CountsAVariantWithTwoBarcodesOnce_AndRefusesACodeOfTwoLines()
    {
        var stocktake = Start();
        // The same code now maps to two variants, and large now has two barcodes.
        Scalar("INSERT INTO erp_product_variant_barcodes_map(variant_id, barcode) VALUES ($1, '6290000000034'), ($2, '6290000000034')", large, medium);

        // A SKU scan of large counts once (quantity 1), even though large has two barcodes.
        Assert.Equal(1, Ok(service.ScanItem(stocktake, "SH-L")).GetProperty("quantity").GetInt32());
        // The shared code matches two lines, so the scan is refused.
        Refused(service.ScanItem(stocktake, "6290000000034"));

        // The total of 1 shows that the refused scan added nothing.
        Assert.Equal(1L, Scalar("SELECT sum(scanned_qty) FROM erp_stocktake_lines"));
    }

    [Fact]
    public void Complete_IsRefusedWhileLinesAreUncounted()
    {
        var stocktake = Start();
        Ok(service.ScanItem(stocktake, "SH-M"));

        // large has no count yet, so completion is refused.
        Refused(service.CompleteStocktake(stocktake, false, 7));

        Assert.Equal("in_progress", Status(stocktake));
        // Stock is still 2. Had the scanned count of 1 been applied, it would read 1.
        Assert.Equal(2, Scalar("SELECT quantity FROM erp_inventory WHERE variant_id = $1", medium));
    }
}
