/*
 * Checks ReportsService against a test database that is reset before each test. Helpers insert
 * invoices, online orders and one fixed sale with positional $n SQL parameters and return the
 * generated ids. Report parses the JSON envelope from LoadReport and fails with the envelope text
 * unless success is true. The tests cover period filtering, totals, profit and margin, breakdown
 * rows, the peak weekday and period-over-period change. They also cover the Excel export, the
 * daily Telegram message and return rows.
 */
using System.Text.Json;
using ClosedXML.Excel;
using ElroRia;
using static TestDatabase;

public class ReportsTests
{
    /// <summary>
    /// Captured once so every inserted row and every period comparison in a test use the same
    /// instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// xUnit builds a new instance for each test, so Reset runs before every test.
    /// </summary>
    public ReportsTests() => Reset();

    /// <summary>
    /// $3 fills both total_amount and net_total. A null lifecycle goes in as DBNull.Value, giving
    /// SQL NULL.
    /// </summary>
    private static long Invoice(string number, DateTimeOffset createdAt, decimal net, string source = "pos", string? lifecycle = null) =>
        Id("INSERT INTO invoices(invoice_no, created_at, customer_name, branch_name, status, total_amount, discount_amount, tax_amount, net_total, source, payment_method, lifecycle_status) " +
           "VALUES ($1, $2, 'Rana', 'Main', 'completed', $3, 0, 0, $3, $4, 'cash', $5) RETURNING id",
           number, createdAt, net, source, (object?)lifecycle ?? DBNull.Value);

    /// <summary>
    /// paidAt is object so that unpaid orders can pass DBNull.Value.
    /// </summary>
    private static long Order(string number, string status, object paidAt) =>
        Id("INSERT INTO online_orders(order_no, created_at, customer_name, channel, payment_status, total_amount, payment_method, paid_at) " +
           "VALUES ($1, $2, 'Omar', 'instagram', $3, 250, 'transfer', $4) RETURNING id", number, Now, status, paidAt);

    private static JsonElement Report(string periodKey)
    {
        var envelope = JsonDocument.Parse(new ReportsService().LoadReport(periodKey)).RootElement;
        Assert.True(envelope.GetProperty("success").GetBoolean(), envelope.ToString());
        return envelope.GetProperty("data");
    }

    /// <summary>A sale of today with two items, its payments, one order and one return.</summary>
    private static long SeedToday()
    {
        var invoice = Invoice("INV-1", Now, 1000m);
        var shirt = Id("INSERT INTO erp_products(name, is_active) VALUES ('Shirt', true) RETURNING product_id");
        var hat = Id("INSERT INTO erp_products(name, is_active) VALUES ('Hat', true) RETURNING product_id");
        var red = Id("INSERT INTO colors(cost_price, size, color_name, color_hex, color_ord) VALUES (200, 'M', 'Red', '#ff0000', 1) RETURNING id");
        // A colour row with an empty size and no name; it is expected to show as "--" in the size
        // and colour breakdowns.
        var plain = Id("INSERT INTO colors(cost_price, size) VALUES (50, '') RETURNING id");
        // Shirt: 2 × 300 = 600 at cost 200 each, so cost 400. Hat: 4 × 100 = 400 at cost 50, so
        // cost 200. Total cost 600, profit 1000 − 600 = 400, margin 40%.
        Scalar("INSERT INTO invoice_items(invoice_id, product_id, line_id, quantity, unit_price) VALUES ($1, $2, $3, 2, 300), ($1, $4, $5, 4, 100)", invoice, shirt, red, hat, plain);
        // The third card payment has a NULL amount and must add nothing: card stays at 400.
        Scalar("INSERT INTO invoice_payments(invoice_id, payment_method, amount, paid_at) VALUES ($1, 'cash', 600, $2), ($1, 'card', 400, $2), ($1, 'card', NULL, $2)", invoice, Now);
        return invoice;
    }

    [Fact]
    public void LoadReport_GivesTheFiguresOfEveryPeriod()
    {
        SeedToday();
        // The draft and online invoices never count, and the two-year-old one counts only under
        // "all". Every dated period, and an unknown key that is not treated as an error, therefore
        // shows just INV-1.
        Invoice("INV-DRAFT", Now, 70m, lifecycle: "draft");
        Invoice("INV-WEB", Now, 90m, source: "online");
        Invoice("INV-OLD", Now.AddYears(-2), 500m);

        foreach (var key in new[] { "today", "week", "month", "year", "no-such-period" })
        {
            var summary = Report(key).GetProperty("summary");
            Assert.Equal("1,000", summary.GetProperty("totalSales").GetString());
            Assert.Equal("1", summary.GetProperty("invoiceCount").GetString());
        }

        var all = Report("all");
        // With the old invoice: 1000 + 500 = 1,500 over two invoices, an average of 750.
        Assert.Equal("1,500", all.GetProperty("summary").GetProperty("totalSales").GetString());
        Assert.Equal("750", all.GetProperty("summary").GetProperty("averageInvoice").GetString());
        Assert.Equal(2, all.GetProperty("invoiceRows").GetArrayLength());
        Assert.Equal("الكل", all.GetProperty("periodLabel").GetString());

        var today = Report("today");
        var summaryToday = today.GetProperty("summary");
        Assert.Equal("400", summaryToday.GetProperty("netProfit").GetString());
        Assert.Equal("40%", summaryToday.GetProperty("profitMargin").GetString());
        Assert.Equal("600", summaryToday.GetProperty("totalCost").GetString());
        Assert.Equal("المحلات", summaryToday.GetProperty("topCategory").GetString());
        Assert.Equal(["card:400", "cash:600"], today.GetProperty("paymentRows").EnumerateArray()
            .Select(row => $"{row.GetProperty("method").GetString()}:{row.GetProperty("amount").GetDecimal()}"));
        Assert.Equal(["Hat:4", "Shirt:2"], Labels(today.GetProperty("productRows")));
        Assert.Equal(["--:4", "M:2"], Labels(today.GetProperty("sizeRows")));
        Assert.Equal(["Red:2", "--:4"], Labels(today.GetProperty("colorRows")));
    }

    [Fact]
    public void PeakDay_IsTheWeekdayWithTheMostSales()
    {
        var sunday = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        // Sunday has the largest single sale (900), but the two Mondays sum to 1,000. The peak day
        // therefore comes from the summed total per weekday.
        Invoice("SUN-1", sunday, 900m);
        Invoice("MON-1", sunday.AddDays(1), 500m);
        Invoice("MON-2", sunday.AddDays(-6), 500m);

        Assert.Equal("الإثنين", Report("all").GetProperty("summary").GetProperty("topDay").GetString());
    }

    private static IEnumerable<string> Labels(JsonElement rows) =>
        rows.EnumerateArray().Select(row => $"{row.GetProperty("label").GetString()}:{row.GetProperty("value").GetDecimal()}");

    [Fact]
    public void ExportReport_WritesEverySheet()
    {
        SeedToday();

        var envelope = JsonDocument.Parse(new ReportsService().ExportReport("summary", "today")).RootElement;
        Assert.True(envelope.GetProperty("success").GetBoolean(), envelope.ToString());
        var path = envelope.GetProperty("data").GetProperty("path").GetString()!;
        try
        {
            using var workbook = new XLWorkbook(path);
            // Ten sheets are expected. Data starts at row 6, and column 8 of the invoices sheet
            // holds the invoice's 1000.
            Assert.Equal(10, workbook.Worksheets.Count);
            Assert.Equal("INV-1", workbook.Worksheet("الفواتير").Cell(6, 1).GetString());
            Assert.Equal(1000m, workbook.Worksheet("الفواتير").Cell(6, 8).GetValue<decimal>());
            Assert.Equal("Hat", workbook.Worksheet("المنتجات").Cell(6, 1).GetString());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void BuildDailyTelegramMessage_ListsTodaysSalesOrdersAndReturns()
    {
        var invoice = SeedToday();
        Order("WEB-7", "paid", Now);
        // The 80 return must not lower the message's sales total, which stays 1,000.
        Scalar("INSERT INTO sale_returns(id, created_at, invoice_id, quantity, amount, refund_method, restocked) VALUES ('RET-3', $1, $2, 1, 80, 'cash', true)", Now, invoice);

        var message = ReportsService.BuildDailyTelegramMessage();

        Assert.Contains("إجمالي المبيعات: 1,000", message);
        Assert.Contains("فاتورة: INV-1", message);
        Assert.Contains("الطلب: WEB-7 - Omar", message);
        Assert.Contains("المرتجع: RET-3", message);
        Assert.Contains("- Hat: 4 قطعة، 400", message);
        Assert.Contains("- المحلات ربح: 400 تكلفة: 600 هامش: 40%", message);
    }

    [Fact]
    public void SalesChange_ComparesWithTheWindowBeforeThePeriod()
    {
        Invoice("INV-1", Now, 1000m);
        var firstWeek = Report("week").GetProperty("summary");
        // With no sales in the previous window, the change shows as a 100% rise.
        Assert.Equal("▲ 100%", firstWeek.GetProperty("salesDelta").GetString());

        // Eight days back falls in the previous week's window: (1000 − 800) / 800 = 25%.
        Invoice("INV-PREV", Now.AddDays(-8), 800m);
        Assert.Equal("▲ 25%", Report("week").GetProperty("summary").GetProperty("salesDelta").GetString());

        // The previous window now holds 1500: (1000 − 1500) / 1500 = −33.3%. This shows without
        // the up arrow, and salesDeltaUp is false.
        Invoice("INV-PREV-2", Now.AddDays(-9), 700m);
        var fallen = Report("week").GetProperty("summary");
        Assert.Equal("-33.3%", fallen.GetProperty("salesDelta").GetString());
        Assert.False(fallen.GetProperty("salesDeltaUp").GetBoolean());

        // "all" has no earlier window, so the change is empty.
        Assert.Equal(string.Empty, Report("all").GetProperty("summary").GetProperty("salesDelta").GetString());
    }

    [Fact]
    public void UnpaidOrders_HaveNoMethodOrSettlement_AndAreListedAsUnpaid()
    {
        // The unpaid order has no paid_at. Its method, paid time and settlement note must be blank
        // or "--", even though the row stores a method.
        Order("WEB-1", "paid", Now);
        Order("WEB-2", "pending", DBNull.Value);

        var rows = Report("today").GetProperty("onlineOrderRows").EnumerateArray().ToDictionary(row => row.GetProperty("orderNo").GetString()!);
        Assert.Equal("transfer", rows["WEB-1"].GetProperty("paymentMethod").GetString());
        Assert.StartsWith("مدفوع في ", rows["WEB-1"].GetProperty("settlementNote").GetString());
        Assert.Equal("غير مدفوع", rows["WEB-2"].GetProperty("paymentStatus").GetString());
        Assert.Equal("--", rows["WEB-2"].GetProperty("paymentMethod").GetString());
        Assert.Equal("--", rows["WEB-2"].GetProperty("paidAt").GetString());
        Assert.Equal(string.Empty, rows["WEB-2"].GetProperty("settlementNote").GetString());

        Assert.Contains("مدفوع: 1 | غير مدفوع: 1", ReportsService.BuildDailyTelegramMessage());
    }

    [Fact]
    public void Returns_TakeTheirItemsWhenTheyHaveThem()
    {
        var invoice = Invoice("INV-9", Now.AddDays(-3), 300m);
        // RET-1's header says 9 units and 999, but its items sum to 2 units and 50 + 70 = 120. The
        // row must use the items. RET-2 has no items, so its header values 3 and 80 stand.
        Scalar("INSERT INTO sale_returns(id, created_at, invoice_id, quantity, amount, refund_method, restocked) VALUES ('RET-1', $1, $2, 9, 999, 'return_note', false)", Now, invoice);
        Scalar("INSERT INTO sale_return_items(return_id, quantity, amount) VALUES ('RET-1', 1, 50), ('RET-1', 1, 70)");
        Scalar("INSERT INTO sale_returns(id, created_at, invoice_id, customer_name, quantity, amount, refund_method, restocked, reason) VALUES ('RET-2', $1, $2, 'Lina', 3, 80, 'cash', true, 'torn')", Now.AddMinutes(-1), invoice);

        // The invoice is three days old but both returns are dated now, so they are listed under
        // today by their own date.
        var rows = Report("today").GetProperty("returnRows").EnumerateArray().ToList();
        Assert.Equal(["RET-1", "RET-2"], rows.Select(row => row.GetProperty("returnNo").GetString()));
        Assert.Equal((2, 120m), (rows[0].GetProperty("quantity").GetInt64(), rows[0].GetProperty("amount").GetDecimal()));
        // RET-1 has no customer name and takes the invoice's customer.
        Assert.Equal("Rana", rows[0].GetProperty("customer").GetString());
        Assert.Equal("ذمة بضاعة", rows[0].GetProperty("refundMethod").GetString());
        Assert.Equal((3, 80m), (rows[1].GetProperty("quantity").GetInt64(), rows[1].GetProperty("amount").GetDecimal()));
        Assert.Equal("Lina", rows[1].GetProperty("customer").GetString());

        Scalar("UPDATE invoices SET total_amount = 280, discount_amount = 10, tax_amount = 30 WHERE id = $1", invoice);
        var bill = Report("week").GetProperty("invoiceRows")[0];
        // Refunded is 120 + 80 = 200. Net is the invoice's net_total of 300 minus 200 = 100, not
        // the updated total of 280 minus the refunds.
        Assert.Equal(("280", "200", "100"), (bill.GetProperty("total").GetString(), bill.GetProperty("refunded").GetString(), bill.GetProperty("net").GetString()));
    }
}
