/*
 * Builds one reporting period's store figures from PostgreSQL and delivers them in three ways: a
 * camelCase JSON envelope for the interface, a styled right-to-left Excel workbook, or Telegram
 * message sections. BuildReport is the shared core. It resolves the period key into a UTC range,
 * runs every Load* query in turn (all but the returns query share one open connection), then adds
 * a sales change against the preceding window of equal length. The Load* methods format most money
 * as invariant strings through Money. WriteExcel turns those strings back into numbers with
 * Number, and BuildDailyTelegramSections prints them as they are.
 */
using System.Data;
using Npgsql;
using System.Text.Json;
using System.Text;
using System.Globalization;
using System.IO.Compression;
using Persistence;

namespace ElroRia;

/// <summary>
/// Stateless service whose only field is the shared serializer options, so its methods can be
/// called repeatedly and each call rebuilds the report from the database.
/// </summary>
public sealed class ReportsService
{
    /// <summary>
    /// Shared by OkPayload and ErrPayload so every envelope and nested report property reaches the
    /// interface in camelCase, for example TotalSales as totalSales.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Returns the full ReportData wrapped as {success:true,data:...}. Any exception, including
    /// database errors, is caught and returned as {success:false,error:...} with the exception
    /// message after the Arabic prefix.
    /// </summary>
    public string LoadReport(string periodKey)
    {
        try
        {
            return OkPayload(BuildReport(periodKey));
        }
        catch (Exception exception)
        {
            return ErrPayload("تعذر تحميل التقارير: " + exception.Message);
        }
    }

    /// <summary>
    /// Rebuilds the report and writes every sheet to a new workbook, whatever tab is active, then
    /// returns the file path and a message in the success envelope.
    /// </summary>
    public string ExportReport(string tabKey, string periodKey)
    {
        try
        {
            var model = BuildReport(periodKey);
            // CreateDirectory does nothing when the folder already exists, so the export can run
            // repeatedly without checking first.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyvebexStore", "Exports");
            Directory.CreateDirectory(folder);
            // The name carries the local time to the minute, so two exports within the same minute
            // get the same path.
            var path = Path.Combine(folder, $"نوفا_التقارير_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
            WriteExcel(path, model);
            return OkPayload(new { Path = path, Message = "تم تصدير تقارير نوفا إلى Excel" });
        }
        catch (Exception exception)
        {
            return ErrPayload("فشل تصدير تقارير نوفا: " + exception.Message);
        }
    }

    /// <summary>
    /// Writes one worksheet per report section in a fixed order, then saves once at the end. Money
    /// values held as strings are passed through Number so that Excel stores real numbers that the
    /// column number format can apply to.
    /// </summary>
    private static void WriteExcel(string path, ReportData model)
    {
        using var workbook = new ClosedXML.Excel.XLWorkbook();
        workbook.Properties.Title = "تقارير نوفا";
        workbook.Properties.Subject = model.PeriodLabel;
        workbook.Properties.Author = "SyvebexStore";

        // The summary sheet is a two-column label/value list. Only column 2 gets the number
        // format, and text values in that column, such as the margin with its percent sign, stay
        // text.
        AddWorksheet(
            workbook,
            "الملخص",
            "تقارير نوفا",
            model.PeriodLabel,
            ["البند", "القيمة"],
            new object[][]
            {
                ["إجمالي المبيعات", Number(model.Summary.TotalSales)],
                ["عدد الفواتير", model.Summary.InvoiceCount],
                ["متوسط الفاتورة", Number(model.Summary.AverageInvoice)],
                ["يوم الذروة", model.Summary.TopDay],
                ["صافي الربح", Number(model.Summary.NetProfit)],
                ["هامش الربح", model.Summary.ProfitMargin],
                ["إجمالي التكلفة", Number(model.Summary.TotalCost)],
                ["أفضل فئة", model.Summary.TopCategory],
            },
            [2]);

        // Sales rows already hold the raw decimal and count, so they are written as numbers
        // without going through Number.
        AddWorksheet(
            workbook,
            "تفاصيل المبيعات",
            "تفاصيل المبيعات",
            model.PeriodLabel,
            ["التاريخ", "إجمالي المبيعات", "عدد الفواتير"],
            model.SalesRows.Select(row => new object[] { row.Label, row.Value, row.Count }),
            [2]);

        // The last argument lists 1-based Excel column numbers that receive the number format.
        // Here 8, 9 and 10 are total, refunded and net, which Number has turned from display
        // strings back into decimals.
        AddWorksheet(
            workbook,
            "الفواتير",
            "الفواتير",
            model.PeriodLabel,
            ["رقم الفاتورة", "التاريخ", "الزبون", "الفرع", "المصدر", "طريقة الدفع", "الحالة", "الإجمالي", "المسترجع", "الصافي"],
            model.InvoiceRows.Select(row => new object[]
                {
                row.InvoiceNo,
                row.Date,
                row.Customer,
                row.Branch,
                row.Source,
                row.PaymentMethod,
                row.Status,
                Number(row.Total),
                Number(row.Refunded),
                Number(row.Net),
            }),
            [8, 9, 10]);

        // Payment amounts come straight from the decimal Amount rather than the AmountText string.
        AddWorksheet(
            workbook,
            "المدفوعات",
            "المدفوعات",
            model.PeriodLabel,
            ["المصدر", "طريقة الدفع", "العدد", "المبلغ"],
            model.PaymentRows.Select(row => new object[] { row.Source, row.Method, row.Count, row.Amount }),
            [4]);

        // Only the total is numeric. Dates, payment method and settlement note stay as the display
        // text built in LoadOnlineOrderRows, including "--" placeholders.
        AddWorksheet(
            workbook,
            "الطلبات الإلكترونية",
            "الطلبات الإلكترونية",
            model.PeriodLabel,
            ["الطلب", "التاريخ", "الزبون", "القناة", "حالة الدفع", "المبلغ", "طريقة الدفع", "تاريخ الدفع", "ملاحظة"],
            model.OnlineOrderRows.Select(row => new object[]
            {
                row.OrderNo,
                row.CreatedAt,
                row.Customer,
                row.Channel,
                row.PaymentStatus,
                Number(row.Total),
                row.PaymentMethod,
                row.PaidAt,
                row.SettlementNote,
            }),
            [6]);

        // The restocked flag is turned into yes/no text before writing, so the bool case in
        // WriteCell is never reached for this column.
        AddWorksheet(
            workbook,
            "المرتجعات",
            "المرتجعات",
            model.PeriodLabel,
            ["رقم المرتجع", "تاريخ المرتجع", "رقم الفاتورة", "تاريخ الفاتورة", "الزبون", "الكمية", "المبلغ", "طريقة الاسترجاع", "رجع للمخزون", "السبب"],
            model.ReturnRows.Select(row => new object[]
            {
                row.ReturnNo,
                row.ReturnDate,
                row.InvoiceNo,
                row.InvoiceDate,
                row.Customer,
                row.Quantity,
                row.Amount,
                row.RefundMethod,
                row.Restocked ? "نعم" : "لا",
                row.Reason,
            }),
            [7]);

        // Columns are period label, revenue, cost and profit, the last taken from the record's
        // Value, which LoadProfitRows sets to revenue minus cost.
        AddWorksheet(
            workbook,
            "الربح",
            "إجمالي الربح",
            model.PeriodLabel,
            ["الفترة", "المبلغ", "التكلفة", "صافي الربح"],
            model.ProfitRows.Select(row => new object[]
            {
                row.Label,
                row.Revenue,
                row.Cost,
                row.Value,
            }),
            [2, 3, 4]);

        // Value is the sold quantity and Revenue the line total; only the revenue column gets the
        // money format.
        AddWorksheet(
            workbook,
            "المنتجات",
            "المنتجات حسب الكمية",
            model.PeriodLabel,
            ["المنتج", "الكمية", "المبلغ"],
            model.ProductRows.Select(row => new object[] { row.Label, row.Value, row.Revenue }),
            [3]);

        // An empty numericColumns array leaves every column in its default format.
        AddWorksheet(
            workbook,
            "الأحجام",
            "الأحجام",
            model.PeriodLabel,
            ["الحجم", "الكمية"],
            model.SizeRows.Select(row => new object[] { row.Label, row.Value }),
            []);

        AddWorksheet(
            workbook,
            "الألوان",
            "الألوان",
            model.PeriodLabel,
            ["اللون", "الكمية"],
            model.ColorRows.Select(row => new object[] { row.Label, row.Value }),
            []);

        workbook.SaveAs(path);
    }

    /// <summary>
    /// Lays out a sheet with a fixed structure: merged title in row 1, period in row 2, creation
    /// date in row 3, a blank row 4, headers in row 5 and data from row 6 down. Row r of the source
    /// (0-based) lands on Excel row r + 6.
    /// </summary>
    private static void AddWorksheet(
        ClosedXML.Excel.XLWorkbook workbook,
        string sheetName,
        string title,
        string periodLabel,
        string[] headers,
        IEnumerable<object[]> sourceRows,
        int[] numericColumns)
    {
        // The rows are materialized once because the loop indexes them and the count drives
        // lastRow and the formatting checks.
        var rows = sourceRows.ToList();
        var worksheet = workbook.Worksheets.Add(sheetName);
        // Right-to-left makes column 1 the rightmost, which matches the Arabic headers.
        worksheet.RightToLeft = true;
        worksheet.ShowGridLines = false;
        worksheet.TabColor = ClosedXML.Excel.XLColor.FromHtml("#116C72");

        // The merged banners span at least two columns even when a sheet has a single header.
        var lastColumn = Math.Max(2, headers.Length);
        var titleRange = worksheet.Range(1, 1, 1, lastColumn).Merge();
        titleRange.Value = title;
        titleRange.Style.Font.Bold = true;
        titleRange.Style.Font.FontSize = 18;
        titleRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
        titleRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#0F766E");
        titleRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
        titleRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
        worksheet.Row(1).Height = 32;

        var periodRange = worksheet.Range(2, 1, 2, lastColumn).Merge();
        periodRange.Value = "الفترة: " + periodLabel;
        periodRange.Style.Font.Bold = true;
        periodRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#0F766E");
        periodRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#E9F7F1");
        periodRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

        var dateRange = worksheet.Range(3, 1, 3, lastColumn).Merge();
        dateRange.Value = $"تاريخ الإنشاء: {DateTime.Now:yyyy-MM-dd}";
        dateRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#64748B");
        dateRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

        // The header text goes in cell by cell before the row range is styled.
        for (var col = 0; col < headers.Length; col++)
        {
            worksheet.Cell(5, col + 1).Value = headers[col];
        }

        var headerRange = worksheet.Range(5, 1, 5, headers.Length);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
        headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#1E3A5F");
        headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
        worksheet.Row(5).Height = 26;

        // Cells missing from a short source row are written as empty. Values past the header count
        // are never written.
        for (var r = 0; r < rows.Count; r++)
        {
            var excelRow = r + 6;
            var row = rows[r];
            for (var col = 0; col < headers.Length; col++)
            {
                // WriteCell picks the cell type from the runtime type of the value, so decimals
                // and integers become numeric cells and everything else becomes text.
                WriteCell(worksheet.Cell(excelRow, col + 1), col < row.Length ? row[col] : null);
            }

            // Shades every second data row: r = 1 and 3 give Excel rows 7 and 9.
            if (r % 2 == 1)
            {
                worksheet.Range(excelRow, 1, excelRow, headers.Length).Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#F8FAFC");
            }
        }

        // With no data rows lastRow stays at 5, so the border and filter cover only the header
        // row. With 3 rows it is 8.
        var lastRow = Math.Max(5, rows.Count + 5);
        var contentRange = worksheet.Range(5, 1, lastRow, headers.Length);
        contentRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        contentRange.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Hair;
        contentRange.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#CFE6DF");
        contentRange.Style.Border.InsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#E2E8F0");
        contentRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
        // The autofilter is set on the header row plus the data, so it exists even on empty
        // sheets.
        contentRange.SetAutoFilter();

        // The number format is applied only when there is data; otherwise the range would start at
        // row 6 but end at row 5.
        if (rows.Count > 0)
        {
            foreach (var column in numericColumns)
            {
                worksheet.Range(6, column, lastRow, column).Style.NumberFormat.Format = "#,##0.##";
            }
        }

        // Freezing the first five rows keeps the banners and headers in view while scrolling.
        worksheet.SheetView.FreezeRows(5);
        worksheet.Columns(1, headers.Length).AdjustToContents();
        // AdjustToContents is done first, and then each width is clamped to 12–36 so that long
        // invoice notes and short codes both stay readable.
        foreach (var column in worksheet.Columns(1, headers.Length))
        {
            if (column.Width < 12)
            {
                column.Width = 12;
            }

            if (column.Width > 36)
            {
                column.Width = 36;
            }
        }

        worksheet.Rows(6, lastRow).Height = 22;
    }

    /// <summary>
    /// The numeric and bool cases keep Excel cell types. The default case stores ToString text,
    /// which is how string dates and Money strings that skipped Number end up as text.
    /// </summary>
    private static void WriteCell(ClosedXML.Excel.IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                cell.Value = string.Empty;
                break;
            case decimal number:
                cell.Value = number;
                break;
            case double number:
                cell.Value = number;
                break;
            case int number:
                cell.Value = number;
                break;
            case long number:
                cell.Value = number;
                break;
            case bool flag:
                cell.Value = flag;
                break;
            default:
                cell.Value = value.ToString() ?? string.Empty;
                break;
        }
    }

    /// <summary>
    /// Reverses Money for the Excel export. NumberStyles.Number accepts the thousands separator, so
    /// "1,234.5" gives 1234.5, and any string that does not parse, such as "--", gives 0.
    /// </summary>
    private static decimal Number(string value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    }

    /// <summary>
    /// Joins all of today's sections into one text, with a blank line between sections.
    /// </summary>
    public static string BuildDailyTelegramMessage()
    {
        return string.Join("\n\n", BuildDailyTelegramSections("today"));
    }

    /// <summary>
    /// The key match ignores case, and no single tab is passed, so every section whose key is in
    /// the set is kept. Several sections (summary, payments, each invoice group, online orders)
    /// share the key "summary".
    /// </summary>
    internal static IReadOnlyList<string> BuildTelegramMessagesForKeys(IEnumerable<string> allowedKeys)
    {
        var allowed = allowedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return BuildDailyTelegramSections("today", allowedKeys: allowed);
    }

    /// <summary>
    /// Reads the bot token and chat id from the single settings row with id 1, builds the sections
    /// for the chosen tab and period, and hands them to ReportScheduler.QueueAndSend.
    /// </summary>
    public string SendToTelegram(string tabKey, string periodKey)
    {
        try
        {
            using var conn = ConnectionProvider.OpenConnection();
            using var cmd = conn.CreateCommand();
            // The query is limited to the row with id 1; a missing row and blank values each
            // return their own error envelope.
            cmd.CommandText = "SELECT bot_token, chat_id FROM store_settings WHERE id = 1";
            using var r = cmd.ExecuteReader();
            if (!r.Read())
            {
                return ErrPayload("إعدادات التلغرام غير معرفة.");
            }

            var token = r.GetString(0).Trim();
            var chatId = r.GetString(1).Trim();
            if (token.Length == 0 || chatId.Length == 0)
            {
                return ErrPayload("الرجاء إدخال رمز البوت ومعرف الدردشة في الإعدادات.");
            }

            // Any tab outside this list is sent as "summary", so an unknown or export-only tab
            // never produces an empty send.
            tabKey = tabKey is "summary" or "returns" or "profit" or "products" or "sizes" or "colors"
                ? tabKey
                : "summary";
            var sections = BuildDailyTelegramSections(periodKey, tabKey);
            // The returned Success chooses the success or failure text, and Sent and Pending are
            // reported as the two counts.
            var result = ReportScheduler.QueueAndSend(token, chatId, sections);
            // Both outcomes are returned in the success envelope; the caller tells them apart by
            // the message and the two counts.
            var message = result.Success
                ? $"تم إرسال التقرير {TabLabel(tabKey)} - {ResolvePeriod(periodKey).Label} إلى Telegram ({result.Sent} رسالة)."
                : $"تعذر إرسال التقرير {TabLabel(tabKey)}: لم يتم إرسال {result.Pending} رسالة.";
            return OkPayload(new { Message = message, SentCount = result.Sent, PendingCount = result.Pending });
        }
        catch (Exception exception)
        {
            return ErrPayload("فشل إرسال التلغرام: " + exception.Message);
        }
    }

    /// <summary>
    /// Builds every section as a (key, text) pair, each pair meant as one Telegram message, then
    /// keeps those that match tabKey and allowedKeys. A null filter lets everything through, and
    /// with both filters set a section must pass both. The report is rebuilt from the database on
    /// every call.
    /// </summary>
    private static IReadOnlyList<string> BuildDailyTelegramSections(
        string periodKey,
        string? tabKey = null,
        IReadOnlySet<string>? allowedKeys = null)
    {
        var period = ResolvePeriod(periodKey);
        var report = BuildReport(periodKey);
        var summary = report.Summary;
        var returnRows = report.ReturnRows;
        // The section key is what the filter at the end matches against. Text is trimmed of its
        // trailing newline before each pair is added.
        var parts = new List<(string Section, string Message)>();
        var sb = new StringBuilder();

        sb.AppendLine("التقرير اليومي");
        sb.AppendLine($"الفترة: {period.Label}");
        sb.AppendLine($"التاريخ: {DateTime.Now:yyyy-MM-dd}");
        sb.AppendLine();
        sb.Append("إجمالي المبيعات: ").AppendLine(summary.TotalSales);
        sb.Append("عدد الفواتير: ").AppendLine(summary.InvoiceCount);
        sb.Append("متوسط الفاتورة: ").AppendLine(summary.AverageInvoice);
        // The headline summary and the payment breakdown are separate messages that share the
        // "summary" key.
        parts.Add(("summary", sb.ToString().TrimEnd()));

        sb.Clear();
        sb.AppendLine("طرق الدفع");
        foreach (var payment in report.PaymentRows)
        {
            sb.Append("- ").Append(payment.Source).Append(" - ").Append(payment.Method).Append(": ").Append(payment.AmountText).Append(" (").Append(payment.Count).AppendLine(" حركة)");
        }

        if (report.PaymentRows.Count == 0)
        {
            sb.AppendLine("- لا توجد حركات دفع");
        }

        parts.Add(("summary", sb.ToString().TrimEnd()));

        // One message per (source, payment method) pair of invoices, ordered by source and then
        // method, with every invoice of that pair listed inside.
        foreach (var group in report.InvoiceRows.GroupBy(x => new { x.Source, x.PaymentMethod }).OrderBy(x => x.Key.Source).ThenBy(x => x.Key.PaymentMethod))
        {
            sb.Clear();
            sb.Append("فواتير ").Append(group.Key.Source).Append(" - ").AppendLine(group.Key.PaymentMethod);
            sb.Append("العدد: ").AppendLine(group.Count().ToString());
            foreach (var bill in group)
            {
                sb.AppendLine();
                sb.Append("فاتورة: ").AppendLine(bill.InvoiceNo);
                sb.Append("التاريخ: ").Append(bill.Date).Append(" الزبون: ").AppendLine(bill.Customer);
                sb.Append("الفرع: ").Append(bill.Branch).Append(" الحالة: ").AppendLine(bill.Status);
                sb.Append("الإجمالي: ").Append(bill.Total).Append(" المسترجع: ").Append(bill.Refunded).Append(" الصافي: ").AppendLine(bill.Net);
            }

            parts.Add(("summary", sb.ToString().TrimEnd()));
        }

        // An empty invoice list still yields a summary message, so the invoices part is never
        // silently missing.
        if (report.InvoiceRows.Count == 0)
        {
            parts.Add(("summary", "فواتير اليوم\nلا توجد فواتير ضمن هذه الفترة."));
        }

        sb.Clear();
        sb.AppendLine("الطلبات الإلكترونية");
        // The split compares against the Arabic label that LoadOnlineOrderRows assigns, so paid
        // orders are those whose status was exactly "paid". Paid orders are listed before unpaid
        // ones.
        var paidOrders = report.OnlineOrderRows.Where(x => x.PaymentStatus == "مدفوع").ToList();
        var unpaidOrders = report.OnlineOrderRows.Where(x => x.PaymentStatus != "مدفوع").ToList();
        sb.Append("مدفوع: ").Append(paidOrders.Count).Append(" | غير مدفوع: ").AppendLine(unpaidOrders.Count.ToString());
        foreach (var order in paidOrders)
        {
            sb.AppendLine();
            sb.Append("الطلب: ").Append(order.OrderNo).Append(" - ").AppendLine(order.Customer);
            sb.Append("القناة: ").Append(order.Channel).Append(" | الإجمالي: ").AppendLine(order.Total);
            sb.Append("التاريخ: ").Append(order.CreatedAt).Append(" | الدفع: ").AppendLine(order.PaidAt);
            sb.Append("طريقة الدفع: ").AppendLine(order.PaymentMethod);
        }

        foreach (var order in unpaidOrders)
        {
            sb.AppendLine();
            sb.Append("الطلب: ").Append(order.OrderNo).Append(" - ").AppendLine(order.Customer);
            sb.Append("القناة: ").Append(order.Channel).Append(" | المبلغ المستحق: ").AppendLine(order.Total);
            sb.Append("تاريخ الطلب: ").Append(order.CreatedAt).AppendLine(" | لم يتم الدفع بعد");
        }

        if (report.OnlineOrderRows.Count == 0)
        {
            sb.AppendLine("لا توجد طلبات إلكترونية ضمن هذه الفترة.");
        }

        parts.Add(("summary", sb.ToString().TrimEnd()));

        sb.Clear();
        sb.AppendLine("المرتجعات");
        // The total is summed from the raw decimal amounts and formatted once, for example 120.5 +
        // 79.5 gives "200".
        sb.Append("العدد: ").Append(returnRows.Count).Append(" | الإجمالي: ").AppendLine(Money(returnRows.Sum(x => x.Amount)));
        foreach (var returnRow in returnRows)
        {
            sb.AppendLine();
            sb.Append("المرتجع: ").Append(returnRow.ReturnNo).Append(" | الفاتورة: ").AppendLine(returnRow.InvoiceNo);
            sb.Append("تاريخ المرتجع: ").Append(returnRow.ReturnDate).Append(" | تاريخ الفاتورة: ").AppendLine(returnRow.InvoiceDate);
            sb.Append("الزبون: ").Append(returnRow.Customer).Append(" | الكمية: ").AppendLine(returnRow.Quantity.ToString());
            sb.Append("المبلغ: ").Append(Money(returnRow.Amount)).Append(" | طريقة الاسترجاع: ").AppendLine(returnRow.RefundMethod);
            sb.Append("رجع للمخزون: ").Append(returnRow.Restocked ? "نعم" : "لا").Append(" | السبب: ").AppendLine(returnRow.Reason);
        }

        if (returnRows.Count == 0)
        {
            sb.AppendLine("لا توجد مرتجعات ضمن هذه الفترة.");
        }

        // Returns are the only section under the "returns" key, so sending that tab gives exactly
        // one message.
        parts.Add(("returns", sb.ToString().TrimEnd()));

        sb.Clear();
        sb.AppendLine("إجمالي الربح");
        sb.Append("الفترة: ").Append(period.Label).Append(" | الربح: ").Append(summary.NetProfit).Append(" | الهامش: ").Append(summary.ProfitMargin).Append(" | التكلفة: ").AppendLine(summary.TotalCost);
        foreach (var row in report.ProfitRows)
        {
            sb.Append("- ").Append(row.Label).Append(" ربح: ").Append(row.Display).Append(" تكلفة: ").Append(Money(row.Cost)).Append(" هامش: ").AppendLine($"{(row.Revenue == 0m ? 0m : row.Value / row.Revenue * 100m):0.#}%");
        }

        if (report.ProfitRows.Count == 0)
        {
            sb.AppendLine("لا توجد أرباح ضمن هذه الفترة.");
        }

        parts.Add(("profit", sb.ToString().TrimEnd()));

        sb.Clear();
        sb.AppendLine("المنتجات حسب الكمية");
        foreach (var row in report.ProductRows)
        {
            sb.Append("- ").Append(row.Label).Append(": ").Append(row.Value).Append(" قطعة، ").AppendLine(Money(row.Revenue));
        }

        if (report.ProductRows.Count == 0)
        {
            sb.AppendLine("لا توجد مبيعات.");
        }

        parts.Add(("products", sb.ToString().TrimEnd()));

        sb.Clear();
        sb.AppendLine("الأحجام");
        foreach (var row in report.SizeRows)
        {
            sb.Append("- ").Append(row.Label).Append(": ").Append(row.Value).AppendLine(" قطعة");
        }

        if (report.SizeRows.Count == 0)
        {
            sb.AppendLine("لا توجد مبيعات.");
        }

        parts.Add(("sizes", sb.ToString().TrimEnd()));

        sb.Clear();
        sb.AppendLine("الألوان");
        foreach (var row in report.ColorRows)
        {
            sb.Append("- ").Append(row.Label).Append(": ").Append(row.Value).AppendLine(" قطعة");
        }

        if (report.ColorRows.Count == 0)
        {
            sb.AppendLine("لا توجد مبيعات.");
        }

        parts.Add(("colors", sb.ToString().TrimEnd()));

        // With tabKey "profit" only the profit message is returned. With an allowed set of
        // {"summary","sizes"} all summary-keyed messages and the sizes message are returned, in
        // build order.
        return parts
            .Where(message => (tabKey == null || message.Section == tabKey) &&
                              (allowedKeys == null || allowedKeys.Contains(message.Section)))
            .Select(x => x.Message)
            .ToList();
    }

    /// <summary>
    /// Opens its own connection, unlike the other loaders, and filters on both ends of the range,
    /// with from null meaning no lower bound. Newest returns come first, with id breaking ties.
    /// </summary>
    private static List<ReturnRow> LoadReturnRows(DateTimeOffset? from, DateTimeOffset to)
    {
        using var conn = ConnectionProvider.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The item join is a LEFT JOIN. A return with no item rows gets null sums, and COALESCE
        // then falls back to the quantity and amount stored on the return itself. The customer
        // name likewise falls back to the invoice's.
        cmd.CommandText = @"
SELECT r.id,
       r.created_at,
       i.invoice_no,
       i.created_at,
       COALESCE(r.customer_name, i.customer_name),
       COALESCE(SUM(ri.quantity), r.quantity),
       COALESCE(SUM(ri.amount), r.amount),
       r.refund_method,
       r.restocked,
       COALESCE(r.reason, '')
FROM sale_returns r
LEFT JOIN invoices i ON i.id = r.invoice_id
LEFT JOIN sale_return_items ri ON ri.return_id = r.id
WHERE r.created_at <= @to
  AND (@from IS NULL OR r.created_at >= @from)
GROUP BY r.id, r.created_at, i.invoice_no, i.created_at, r.customer_name, i.customer_name, r.quantity, r.amount, r.refund_method, r.restocked, r.reason
ORDER BY r.created_at DESC, r.id DESC";

        // The shared @from parameter is added first; @to is added by hand because this query also
        // bounds the upper end.
        AddPeriodParameters(cmd, from);
        cmd.Parameters.Add("@to", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = to;

        using var reader = cmd.ExecuteReader();
        var rows = new List<ReturnRow>();
        while (reader.Read())
        {
            // Timestamps are converted to local time before formatting, so a return made shortly
            // after local midnight shows that local date, not the UTC one.
            rows.Add(new ReturnRow(
                reader.GetString(0),
                reader.GetFieldValue<DateTimeOffset>(1).ToLocalTime().ToString("yyyy-MM-dd"),
                reader.GetString(2),
                reader.GetFieldValue<DateTimeOffset>(3).ToLocalTime().ToString("yyyy-MM-dd"),
                reader.GetString(4),
                reader.GetInt64(5),
                reader.GetDecimal(6),
                RefundMethodLabel(reader.GetString(7)),
                reader.GetBoolean(8),
                reader.GetString(9)));
        }

        return rows;
    }

    /// <summary>
    /// Known codes get Arabic labels, other codes are shown unchanged, and blank codes become "--".
    /// </summary>
    private static string RefundMethodLabel(string method)
    {
        return method switch
        {
            "cash" => "كاش",
            "return_note" => "ذمة بضاعة",
            "none" => "بدون استرجاع",
            _ => string.IsNullOrWhiteSpace(method) ? "--" : method,
        };
    }

    /// <summary>
    /// Resolves the period once and passes the same range to every loader. Each loader disposes its
    /// command and reader before returning, which lets the next one reuse the one open connection.
    /// </summary>
    private static ReportData BuildReport(string periodKey)
    {
        var period = ResolvePeriod(periodKey);
        using var conn = ConnectionProvider.OpenConnection();
        var summary = LoadSummary(conn, period);
        var sales = LoadSalesGraph(conn, period);
        var invoices = LoadInvoiceRows(conn, period);
        var payments = LoadPaymentRows(conn, period);
        var orders = LoadOnlineOrderRows(conn, period);
        // Returns take the bare range and open a separate connection, so they are read while the
        // shared connection stays open.
        var returns = LoadReturnRows(period.From, period.To);
        var profit = LoadProfitRows(conn, period);
        var products = LoadProductRows(conn, period);
        var sizes = LoadSizeRows(conn, period);
        var colors = LoadColorRows(conn, period);
        // The "all" period has no start, so no previous window exists and the delta stays empty
        // with deltaUp left true.
        var previous = period.From.HasValue ? LoadPreviousSales(conn, period.From.Value, period.To) : (decimal?)null;

        var delta = string.Empty;
        var deltaUp = true;
        if (previous.HasValue)
        {
            // A zero previous total counts as +100% when there are current sales and 0% when there
            // are none. For example, previous 800 and current 1000 give 25, shown as "▲ 25%",
            // while current 600 gives -25, shown as "-25%" with no arrow.
            var change = previous.Value == 0m
                ? (summary.TotalSalesValue > 0m ? 100m : 0m)
                : (summary.TotalSalesValue - previous.Value) / previous.Value * 100m;
            deltaUp = change >= 0m;
            delta = $"{(change >= 0m ? "▲ " : string.Empty)}{change:0.#}%";
        }

        // The summary record is copied with the delta fields and the top category filled in. The
        // category is the first profit row, which has the highest revenue, or "--" when there are
        // no profit rows.
        var updatedSummary = summary with
        {
            SalesDelta = delta,
            SalesDeltaUp = deltaUp,
            TopCategory = profit.FirstOrDefault()?.Label ?? "--",
        };

        return new ReportData(
            period.Label,
            updatedSummary,
            sales,
            invoices,
            payments,
            orders,
            returns,
            profit,
            products,
            sizes,
            colors);
    }

    /// <summary>
    /// Runs two queries on the same connection: invoice totals from non-draft POS invoices, then
    /// item-level revenue and cost. Profit and margin come from the second query.
    /// </summary>
    private static ReportSummary LoadSummary(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        // A null lifecycle status counts as final, so only rows marked 'draft' are excluded. The
        // COALESCEs give zeros when no invoice matches. The top day is the weekday (0 = Sunday)
        // with the highest net sales, or -1, shown as "--", when there is none.
        cmd.CommandText = @"
SELECT COALESCE(SUM(net_total), 0) AS total_sales,
       COUNT(*) AS invoice_count,
       COALESCE(AVG(net_total), 0) AS avg_invoice,
       COALESCE((SELECT EXTRACT(DOW FROM created_at)::int
                 FROM invoices
                 WHERE COALESCE(lifecycle_status, 'final') <> 'draft'
                   AND source = 'pos'
                   AND (@from IS NULL OR created_at >= @from)
                 GROUP BY 1
                 ORDER BY SUM(net_total) DESC, 1
                 LIMIT 1), -1) AS top_day
FROM invoices
WHERE COALESCE(lifecycle_status, 'final') <> 'draft'
  AND source = 'pos'
  AND (@from IS NULL OR created_at >= @from)";

        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        // An aggregate query without GROUP BY always returns exactly one row, so this Read is
        // expected to succeed.
        reader.Read();
        var totalSales = reader.GetDecimal(0);
        var invoiceCount = reader.GetInt64(1);
        var average = reader.GetDecimal(2);
        var topDay = reader.GetInt32(3);
        // The first reader must be closed before the second command runs on the same connection,
        // because Npgsql allows only one open reader per connection.
        reader.Close();

        using var costCmd = conn.CreateCommand();
        // Revenue is quantity times the sold unit price, and cost is quantity times the cost price
        // on the joined colors row.
        costCmd.CommandText = @"
SELECT
    COALESCE(SUM(ii.quantity * ii.unit_price), 0) AS revenue,
    COALESCE(SUM(ii.quantity * c.cost_price), 0) AS cost
FROM invoice_items ii
JOIN invoices i ON i.id = ii.invoice_id
JOIN colors c ON c.id = ii.line_id
WHERE COALESCE(i.lifecycle_status, 'final') <> 'draft'
  AND i.source = 'pos'
  AND (@from IS NULL OR i.created_at >= @from)";

        AddPeriodParameters(costCmd, period.From);
        using var costReader = costCmd.ExecuteReader();
        costReader.Read();
        var revenue = costReader.GetDecimal(0);
        var cost = costReader.GetDecimal(1);
        var profit = revenue - cost;
        // A zero revenue gives a 0 margin instead of dividing by zero. Revenue 1000 and cost 600
        // give profit 400 and margin 40, shown as "40%".
        var margin = revenue == 0m ? 0m : (profit / revenue) * 100m;

        // TopCategory, SalesDelta and SalesDeltaUp are placeholders here that BuildReport
        // replaces. TotalSalesValue keeps the raw decimal for that delta calculation.
        return new ReportSummary(
            Money(totalSales),
            invoiceCount.ToString("N0", CultureInfo.InvariantCulture),
            Money(average),
            WeekdayName(topDay),
            Money(profit),
            $"{margin:0.#}%",
            Money(cost),
            "--",
            totalSales,
            string.Empty,
            true);
    }

    /// <summary>
    /// One row per calendar day, oldest first, holding the day's net total and invoice count. The
    /// Color field is left empty.
    /// </summary>
    private static List<SalesRow> LoadSalesGraph(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT (created_at::date) AS day, COALESCE(SUM(net_total), 0) AS amount, COUNT(*) AS cnt
FROM invoices
WHERE COALESCE(lifecycle_status, 'final') <> 'draft'
  AND source = 'pos'
  AND (@from IS NULL OR created_at >= @from)
GROUP BY created_at::date
ORDER BY created_at::date";
        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        var rows = new List<SalesRow>();
        while (reader.Read())
        {
            var day = reader.GetFieldValue<DateOnly>(0);
            var amount = reader.GetDecimal(1);
            rows.Add(new SalesRow(
                day.ToString("yyyy-MM-dd"),
                amount,
                Money(amount),
                string.Empty,
                reader.GetInt64(2)));
        }

        return rows;
    }

    /// <summary>
    /// Lists non-draft POS invoices newest first, with id breaking ties within the same timestamp.
    /// Money fields are preformatted strings and the source code is mapped through
    /// SourceLabel. Refunded is what the invoice's returns paid back, each return counted as
    /// the returns rows count it, and net is the invoice's net total less that.
    /// </summary>
    private static List<InvoiceRow> LoadInvoiceRows(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT invoice_no,
       created_at,
       customer_name,
       branch_name,
       status,
       total_amount,
       COALESCE((SELECT SUM(COALESCE((SELECT SUM(ri.amount) FROM sale_return_items ri WHERE ri.return_id = r.id), r.amount))
                 FROM sale_returns r WHERE r.invoice_id = invoices.id), 0),
       source,
       payment_method,
       net_total
FROM invoices
WHERE COALESCE(lifecycle_status, 'final') <> 'draft'
  AND source = 'pos'
  AND (@from IS NULL OR created_at >= @from)
ORDER BY created_at DESC, id DESC";
        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        var rows = new List<InvoiceRow>();
        while (reader.Read())
        {
            var amount = reader.GetDecimal(5);
            var refunded = reader.GetDecimal(6);
            var createdAt = reader.GetFieldValue<DateTime>(1).ToLocalTime();
            rows.Add(new InvoiceRow(
                reader.GetString(0),
                createdAt.ToString("yyyy-MM-dd"),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4) == "completed" ? "مكتملة" : "غير مكتملة",
                Money(amount),
                Money(refunded),
                Money(reader.GetDecimal(9) - refunded),
                SourceLabel(reader.GetString(7)),
                reader.GetString(8)));
        }

        return rows;
    }

    /// <summary>
    /// Groups POS payments by source and method, filtering on the payment time rather than the
    /// invoice time. Payments with a null amount are left out of both the count and the sum.
    /// </summary>
    private static List<PaymentRow> LoadPaymentRows(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT i.source,
       p.payment_method,
       COUNT(*)::bigint,
       COALESCE(SUM(p.amount), 0)
FROM invoice_payments p
JOIN invoices i ON i.id = p.invoice_id
WHERE p.amount IS NOT NULL
  AND i.source = 'pos'
  AND (@from IS NULL OR p.paid_at >= @from)
GROUP BY i.source, p.payment_method
ORDER BY i.source, p.payment_method";
        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        var rows = new List<PaymentRow>();
        while (reader.Read())
        {
            var amount = reader.GetDecimal(3);
            rows.Add(new PaymentRow(
                SourceLabel(reader.GetString(0)),
                reader.GetString(1),
                reader.GetInt64(2),
                amount,
                Money(amount)));
        }

        return rows;
    }

    /// <summary>
    /// Lists online orders within the range, newest first. Orders with status "paid" show their
    /// method and a settlement note; all others show "--" and an empty note.
    /// </summary>
    private static List<OnlineOrderRow> LoadOnlineOrderRows(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT order_no,
       created_at,
       customer_name,
       channel,
       payment_status,
       total_amount,
       payment_method,
       paid_at,
       settlement_note
FROM online_orders
WHERE created_at <= @to
  AND (@from IS NULL OR created_at >= @from)
ORDER BY created_at DESC, id DESC";
        AddPeriodParameters(cmd, period.From);
        cmd.Parameters.Add("@to", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = period.To;

        using var reader = cmd.ExecuteReader();
        var rows = new List<OnlineOrderRow>();
        while (reader.Read())
        {
            // Anything other than exactly "paid" counts as unpaid.
            var status = reader.GetString(4) == "paid" ? "مدفوع" : "غير مدفوع";
            var createdAt = reader.GetFieldValue<DateTimeOffset>(1).ToLocalTime();
            var paidAt = reader.IsDBNull(7) ? (DateTimeOffset?)null : reader.GetFieldValue<DateTimeOffset>(7).ToLocalTime();
            var method = reader.GetString(6);
            // PaidAt is shown whenever the column is set, even for unpaid orders. The settlement
            // note is built only for paid orders, with "--" when the paid time is missing.
            rows.Add(new OnlineOrderRow(
                reader.GetString(0),
                createdAt.ToString("yyyy-MM-dd"),
                reader.GetString(2),
                ChannelLabel(reader.GetString(3)),
                status,
                Money(reader.GetDecimal(5)),
                status == "مدفوع" ? method : "--",
                paidAt?.ToString("yyyy-MM-dd") ?? "--",
                status == "مدفوع" ? $"مدفوع في {paidAt?.ToString("yyyy-MM-dd") ?? "--"} عبر {method}" : ""));
        }

        return rows;
    }

    /// <summary>
    /// Returns one profit row per module label. The only source is a single POS label, and each row
    /// holds profit as Value and Display along with raw revenue and cost.
    /// </summary>
    private static List<ProfitRow> LoadProfitRows(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        // The inner query groups by its constant label, so when no item matches it returns no row
        // at all. That empty ProfitRows list is what makes TopCategory "--" and the Telegram
        // profit section print its no-profit line.
        cmd.CommandText = @"
SELECT
    module_name AS label,
    SUM(revenue) AS revenue,
    SUM(cost) AS cost
FROM (
    SELECT 'المحلات' AS module_name,
           COALESCE(SUM(ii.quantity * ii.unit_price), 0) AS revenue,
           COALESCE(SUM(ii.quantity * c.cost_price), 0) AS cost
    FROM invoice_items ii
    JOIN invoices i ON i.id = ii.invoice_id
    JOIN colors c ON c.id = ii.line_id
    WHERE COALESCE(i.lifecycle_status, 'final') <> 'draft'
      AND i.source = 'pos'
      AND (@from IS NULL OR i.created_at >= @from)
    GROUP BY module_name
) x
GROUP BY module_name
ORDER BY revenue DESC";
        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        var rows = new List<ProfitRow>();
        while (reader.Read())
        {
            var revenue = reader.GetDecimal(1);
            var cost = reader.GetDecimal(2);
            var profit = revenue - cost;
            rows.Add(new ProfitRow(
                reader.GetString(0),
                profit,
                Money(profit),
                string.Empty,
                0L,
                revenue,
                cost));
        }

        return rows;
    }

    /// <summary>
    /// Products are grouped by name, so different products sharing a name are merged. They are
    /// sorted by quantity sold, highest first, then by name.
    /// </summary>
    private static List<ProductRow> LoadProductRows(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT p.name,
       COALESCE(SUM(ii.quantity), 0),
       COALESCE(SUM(ii.quantity * ii.unit_price), 0)
FROM invoice_items ii
JOIN invoices i ON i.id = ii.invoice_id
JOIN products p ON p.id = ii.product_id
WHERE COALESCE(i.lifecycle_status, 'final') <> 'draft'
  AND i.source = 'pos'
  AND (@from IS NULL OR i.created_at >= @from)
GROUP BY p.name
ORDER BY SUM(ii.quantity) DESC, p.name";
        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        var rows = new List<ProductRow>();
        while (reader.Read())
        {
            var qty = reader.GetInt64(1);
            rows.Add(new ProductRow(reader.GetString(0), qty, $"{qty:N0} قطعة", string.Empty, 0L, reader.GetDecimal(2)));
        }

        return rows;
    }

    /// <summary>
    /// Null and empty sizes are grouped together under "--". includeColor is false, so every row's
    /// Color is empty.
    /// </summary>
    private static List<SalesRow> LoadSizeRows(NpgsqlConnection conn, ReportDateRange period)
    {
        return LoadVariantRows(conn, period, @"
SELECT COALESCE(NULLIF(c.size, ''), '--') AS label,
       COALESCE(SUM(ii.quantity), 0) AS qty
FROM invoice_items ii
JOIN invoices i ON i.id = ii.invoice_id
JOIN colors c ON c.id = ii.line_id
WHERE COALESCE(i.lifecycle_status, 'final') <> 'draft'
  AND i.source = 'pos'
  AND (@from IS NULL OR i.created_at >= @from)
GROUP BY COALESCE(NULLIF(c.size, ''), '--')
ORDER BY label", false);
    }

    /// <summary>
    /// Has its own reader instead of LoadVariantRows because it also carries the hex colour in the
    /// Color field, with COALESCE making it an empty string when missing.
    /// </summary>
    private static List<SalesRow> LoadColorRows(NpgsqlConnection conn, ReportDateRange period)
    {
        using var cmd = conn.CreateCommand();
        // The ORDER BY's 2 is the quantity column, so colours follow the smallest color_ord in
        // each group and then ascend by quantity. Null names are grouped as "--".
        cmd.CommandText = @"
SELECT COALESCE(c.color_name, '--') AS label,
       COALESCE(SUM(ii.quantity), 0) AS qty,
       COALESCE(MIN(c.color_hex), '') AS color
FROM invoice_items ii
JOIN invoices i ON i.id = ii.invoice_id
JOIN colors c ON c.id = ii.line_id
WHERE COALESCE(i.lifecycle_status, 'final') <> 'draft'
  AND i.source = 'pos'
  AND (@from IS NULL OR i.created_at >= @from)
GROUP BY COALESCE(c.color_name, '--')
ORDER BY MIN(c.color_ord), 2";
        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        var rows = new List<SalesRow>();
        while (reader.Read())
        {
            var qty = reader.GetInt64(1);
            rows.Add(new SalesRow(reader.GetString(0), qty, $"{qty:N0} قطعة", reader.GetString(2), 0L));
        }

        return rows;
    }

    /// <summary>
    /// Reads queries whose first two columns are a label and a quantity and turns each into a
    /// SalesRow with "N قطعة" display text. The third column is read as a colour only when
    /// includeColor is set and the value is not null.
    /// </summary>
    private static List<SalesRow> LoadVariantRows(NpgsqlConnection conn, ReportDateRange period, string commandText, bool includeColor)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = commandText;
        AddPeriodParameters(cmd, period.From);

        using var reader = cmd.ExecuteReader();
        var rows = new List<SalesRow>();
        while (reader.Read())
        {
            var qty = reader.GetInt64(1);
            rows.Add(new SalesRow(
                reader.GetString(0),
                qty,
                $"{qty:N0} قطعة",
                includeColor && !reader.IsDBNull(2) ? reader.GetString(2) : string.Empty,
                0L));
        }

        return rows;
    }

    /// <summary>
    /// Sums net sales in a window of the same length that ends where the current one starts. For a
    /// week starting at midnight six days ago and ending at 15:00 today, the window is 6 days 15
    /// hours long and ends at that start, excluding the start itself.
    /// </summary>
    private static decimal LoadPreviousSales(NpgsqlConnection conn, DateTimeOffset from, DateTimeOffset to)
    {
        // A DateTimeOffset difference gives a TimeSpan, so the previous start is simply from minus
        // this length.
        var length = to - from;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT COALESCE(SUM(net_total), 0)
FROM invoices
WHERE COALESCE(lifecycle_status, 'final') <> 'draft'
  AND source = 'pos'
  AND created_at >= @prevFrom
  AND created_at < @prevTo";
        cmd.Parameters.Add("@prevFrom", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = from - length;
        cmd.Parameters.Add("@prevTo", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = from;
        return (decimal)(cmd.ExecuteScalar() ?? 0m);
    }

    /// <summary>
    /// Every range starts at a local midnight, is converted to UTC and ends at the current instant.
    /// "week" goes back 6 days and "month" 29 days, so today is day 7 or day 30. Unknown keys fall
    /// back to the current calendar month.
    /// </summary>
    private static ReportDateRange ResolvePeriod(string key)
    {
        var now = DateTimeOffset.Now;
        var toUtc = now.ToUniversalTime();
        var startToday = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
        // "all" leaves From null, which the queries read as no lower bound. If today is the 10th,
        // "week" starts at midnight on the 4th.
        return key switch
        {
            "today" => new ReportDateRange(startToday.ToUniversalTime(), toUtc, "اليوم"),
            "week" => new ReportDateRange(startToday.AddDays(-6).ToUniversalTime(), toUtc, "آخر 7 أيام"),
            "month" => new ReportDateRange(startToday.AddDays(-29).ToUniversalTime(), toUtc, "آخر 30 يوم"),
            "year" => new ReportDateRange(new DateTimeOffset(now.Year, 1, 1, 0, 0, 0, now.Offset).ToUniversalTime(), toUtc, "هذا العام"),
            "all" => new ReportDateRange(null, toUtc, "الكل"),
            _ => new ReportDateRange(new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset).ToUniversalTime(), toUtc, "هذا الشهر"),
        };
    }

    private static void AddPeriodParameters(NpgsqlCommand cmd, DateTimeOffset? from)
    {
        cmd.Parameters.Add("@from", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = from.HasValue ? from.Value : DBNull.Value;
    }

    /// <summary>
    /// The invariant format gives a comma thousands separator and at most two decimals: 1234.567
    /// becomes "1,234.57" and 1000 becomes "1,000".
    /// </summary>
    private static string Money(decimal value)
    {
        return value.ToString("#,##0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps 0 through 6 to Sunday through Saturday; any other number gives "--".
    /// </summary>
    private static string WeekdayName(int value)
    {
        return value switch
        {
            0 => "الأحد",
            1 => "الإثنين",
            2 => "الثلاثاء",
            3 => "الأربعاء",
            4 => "الخميس",
            5 => "الجمعة",
            6 => "السبت",
            _ => "--",
        };
    }

    /// <summary>
    /// Maps invoice source codes ("pos", "online") to Arabic labels. Any other code becomes
    /// "other".
    /// </summary>
    private static string SourceLabel(string value)
    {
        return value switch
        {
            "pos" => "المحلات",
            "online" => "الطلبيات الإلكترونية",
            _ => "أخرى",
        };
    }

    /// <summary>
    /// "summary" and unknown keys both fall to the generic report label used in the Telegram
    /// confirmation.
    /// </summary>
    private static string TabLabel(string tabKey)
    {
        return tabKey switch
        {
            "returns" => "المرتجعات",
            "profit" => "الربح",
            "products" => "المنتجات",
            "sizes" => "الأحجام",
            "colors" => "الألوان",
            _ => "التقرير",
        };
    }

    /// <summary>
    /// Four known channels get Arabic names; every other value, including an empty one, becomes
    /// "other".
    /// </summary>
    private static string ChannelLabel(string value)
    {
        return value switch
        {
            "whatsapp" => "واتساب",
            "instagram" => "إنستغرام",
            "facebook" => "فيسبوك",
            "tiktok" => "تيك توك",
            _ => "أخرى",
        };
    }

    /// <summary>
    /// Serializes {success:true,data:...} with camelCase names, so anonymous payloads such as Path
    /// and Message arrive as path and message.
    /// </summary>
    private static string OkPayload(object? data)
    {
        return JsonSerializer.Serialize(new { Success = true, Data = data }, JsonOptions);
    }

    /// <summary>
    /// The error envelope never carries data; the interface reads only the message.
    /// </summary>
    private static string ErrPayload(string message)
    {
        return JsonSerializer.Serialize(new { Success = false, Error = message }, JsonOptions);
    }

    /// <summary>
    /// From null means the period has no lower bound. To is the upper bound, which only the returns
    /// and online-order queries use.
    /// </summary>
    private sealed record ReportDateRange(DateTimeOffset? From, DateTimeOffset To, string Label);

    /// <summary>
    /// Display strings for the interface, plus the raw TotalSalesValue that BuildReport needs to
    /// compute SalesDelta and SalesDeltaUp.
    /// </summary>
    private sealed record ReportSummary(
        string TotalSales,
        string InvoiceCount,
        string AverageInvoice,
        string TopDay,
        string NetProfit,
        string ProfitMargin,
        string TotalCost,
        string TopCategory,
        decimal TotalSalesValue,
        string SalesDelta,
        bool SalesDeltaUp);

    /// <summary>
    /// Shared by the daily sales, size and colour rows. Value is an amount for sales and a quantity
    /// for sizes and colours, Color is filled only for colours, and Count only for sales.
    /// </summary>
    private sealed record SalesRow(string Label, decimal Value, string Display, string Color, long Count);

    private sealed record InvoiceRow(
        string InvoiceNo,
        string Date,
        string Customer,
        string Branch,
        string Status,
        string Total,
        string Refunded,
        string Net,
        string Source,
        string PaymentMethod);

    /// <summary>
    /// Amount keeps the raw decimal for Excel, and AmountText the formatted string for Telegram.
    /// </summary>
    private sealed record PaymentRow(string Source, string Method, long Count, decimal Amount, string AmountText);

    private sealed record OnlineOrderRow(
        string OrderNo,
        string CreatedAt,
        string Customer,
        string Channel,
        string PaymentStatus,
        string Total,
        string PaymentMethod,
        string PaidAt,
        string SettlementNote);

    /// <summary>
    /// Quantity and Amount stay numeric so the Telegram section can sum them; the dates are already
    /// formatted as local yyyy-MM-dd text.
    /// </summary>
    private sealed record ReturnRow(
        string ReturnNo,
        string ReturnDate,
        string InvoiceNo,
        string InvoiceDate,
        string Customer,
        long Quantity,
        decimal Amount,
        string RefundMethod,
        bool Restocked,
        string Reason);

    /// <summary>
    /// Value and Display hold profit, and Revenue and Cost the raw inputs. Color and Count are
    /// always empty or zero here.
    /// </summary>
    private sealed record ProfitRow(
        string Label,
        decimal Value,
        string Display,
        string Color,
        long Count,
        decimal Revenue,
        decimal Cost);

    /// <summary>
    /// Value is the quantity sold and Display its "N قطعة" text; Revenue is the raw line total.
    /// </summary>
    private sealed record ProductRow(string Label, long Value, string Display, string Color, long Count, decimal Revenue);

    /// <summary>
    /// The whole period report, serialized as the interface's data payload and read by both the
    /// Excel writer and the Telegram section builder.
    /// </summary>
    private sealed record ReportData(
        string PeriodLabel,
        ReportSummary Summary,
        List<SalesRow> SalesRows,
        List<InvoiceRow> InvoiceRows,
        List<PaymentRow> PaymentRows,
        List<OnlineOrderRow> OnlineOrderRows,
        List<ReturnRow> ReturnRows,
        List<ProfitRow> ProfitRows,
        List<ProductRow> ProductRows,
        List<SalesRow> SizeRows,
        List<SalesRow> ColorRows);
}
