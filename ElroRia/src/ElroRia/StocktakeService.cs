/*
 * Runs each stocktake operation as its own method that opens a connection from ConnectionProvider,
 * runs Npgsql commands and returns a JSON string built by Ok or Fail, so every caller gets a
 * success flag with either data or an error message. Writing methods use one transaction per call,
 * and any early return disposes it uncommitted, which rolls back everything done so far. The
 * expected order is StartStocktake, then any mix of ScanItem and SetLineQuantity, then
 * CompleteStocktake or CancelStocktake, while LoadOverview and LoadSession only read. Audit rows
 * go through WriteAudit inside the caller's transaction, so they commit or roll back with the
 * change.
 */
using System.Text.Json;
using Npgsql;
using Persistence;
using Resources;

namespace ElroRia;

public sealed class StocktakeService
{
    /// <summary>
    /// Shared by Ok, Fail and WriteAudit; the camel-case policy only changes PascalCase names, so
    /// the lower-case anonymous properties used here pass through unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // ── Lists ───────────────────────────────────────────────────────────────

    public string LoadOverview()
    {
        // Any exception, including a failed connection, becomes a Fail string with the exception
        // message appended, so this method never throws to its caller.
        try
        {
            using var conn = ConnectionProvider.OpenConnection();

            var branches = new List<object>();
            using (var cmd = conn.CreateCommand())
            {
                // Active branches come first, then alphabetical by name; the is_active flag is
                // returned under the key isMain.
                cmd.CommandText = "SELECT branch_id, name, is_active FROM erp_branches ORDER BY is_active DESC, name";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    branches.Add(new { id = r.GetInt64(0), name = r.GetString(1), isMain = r.GetBoolean(2) });
            }

            var sessions = new List<object>();
            using (var cmd = conn.CreateCommand())
            {
                // The query text comes from StringTable and columns are read by position, so it
                // must return id, branch id, branch name, status, start time, a nullable end time,
                // notes and three bigint counts in that order.
                cmd.CommandText = StringTable.GetString992();
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    sessions.Add(new
                    {
                        id = r.GetInt64(0),
                        branchId = r.GetInt64(1),
                        branch = r.GetString(2),
                        status = r.GetString(3),
                        statusLabel = StatusLabel(r.GetString(3)),
                        startedAt = r.GetFieldValue<DateTimeOffset>(4),
                        endedAt = r.IsDBNull(5) ? (DateTimeOffset?)null : r.GetFieldValue<DateTimeOffset>(5),
                        notes = r.IsDBNull(6) ? string.Empty : r.GetString(6),
                        totalLines = r.GetInt64(7),
                        countedLines = r.GetInt64(8),
                        differencePieces = r.GetInt64(9)
                    });
            }

            return Ok(new { branches, sessions });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString993() + ex.Message);
        }
    }

    // ── Start ───────────────────────────────────────────────────────────────

    public string StartStocktake(int branchId, string? notes)
    {
        // Ids of zero or below are rejected before any connection is opened.
        if (branchId <= 0) return Fail(StringTable.GetString994());
        try
        {
            using var conn = ConnectionProvider.OpenConnection();
            using var tx = conn.BeginTransaction();

            using (var check = conn.CreateCommand())
            {
                check.Transaction = tx;
                // The open-session check runs inside the same transaction as the insert, and
                // returning Fail here leaves the transaction uncommitted, so nothing is written
                // for a branch that already has a session in progress.
                check.CommandText = "SELECT 1 FROM erp_stocktakes WHERE branch_id=@bi AND status='in_progress' LIMIT 1";
                check.Parameters.AddWithValue("@bi", branchId);
                if (check.ExecuteScalar() != null) return Fail(StringTable.GetString996());
            }

            long stocktakeId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // RETURNING hands back the new id as the scalar; a null result throws and is
                // reported through the catch block.
                cmd.CommandText = "INSERT INTO erp_stocktakes(branch_id, notes) VALUES (@bi, @n) RETURNING stocktake_id";
                cmd.Parameters.AddWithValue("@bi", branchId);
                AddText(cmd, "@n", notes);
                stocktakeId = (long)(cmd.ExecuteScalar() ?? throw new InvalidOperationException(StringTable.GetString998()));
            }

            int lines;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Expected quantities are a snapshot of current branch stock, taken only for
                // variants whose variant and product are both active; GREATEST floors negative
                // stock at zero, so a quantity of -3 becomes an expected 0. The affected-row count
                // is the number of lines created.
                cmd.CommandText = @"
INSERT INTO erp_stocktake_lines(stocktake_id, variant_id, expected_qty)
SELECT @sid, i.variant_id, GREATEST(0, i.quantity)
FROM erp_inventory i
JOIN erp_product_variants pv ON pv.variant_id = i.variant_id AND pv.is_active
JOIN erp_products p ON p.product_id = pv.product_id AND p.is_active
WHERE i.branch_id = @bi";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                cmd.Parameters.AddWithValue("@bi", branchId);
                lines = cmd.ExecuteNonQuery();
            }

            if (lines == 0)
            {
                // Rolling back also undoes the session row.
                return Fail(StringTable.GetString1000());
            }

            // The audit row is written before Commit so it is saved only together with the session
            // and its lines.
            WriteAudit(conn, tx, "stocktake.started", stocktakeId, new { branchId, lines });
            tx.Commit();
            return Ok(new { id = stocktakeId, lineCount = lines });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1002() + ex.Message);
        }
    }

    // ── Session + scanning ───────────────────────────────────────────────────

    public string LoadSession(int stocktakeId)
    {
        try
        {
            using var conn = ConnectionProvider.OpenConnection();

            object header;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT s.stocktake_id, s.branch_id, b.name, s.status, s.started_at, s.completed_at, s.notes FROM erp_stocktakes s JOIN erp_branches b ON b.branch_id = s.branch_id WHERE s.stocktake_id=@sid";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                using var r = cmd.ExecuteReader();
                // An unknown id fails before the line query runs.
                if (!r.Read()) return Fail(StringTable.GetString1004());
                header = new
                {
                    id = r.GetInt64(0),
                    branchId = r.GetInt64(1),
                    branch = r.GetString(2),
                    status = r.GetString(3),
                    statusLabel = StatusLabel(r.GetString(3)),
                    startedAt = r.GetFieldValue<DateTimeOffset>(4),
                    endedAt = r.IsDBNull(5) ? (DateTimeOffset?)null : r.GetFieldValue<DateTimeOffset>(5),
                    notes = r.IsDBNull(6) ? string.Empty : r.GetString(6)
                };
            }

            var lines = new List<object>();
            long counted = 0, scanned = 0, differing = 0, discrepancy = 0;
            using (var cmd = conn.CreateCommand())
            {
                // The line query also comes from StringTable and is read by position: columns 11
                // to 13 are expected, scanned and the counted flag, and column 14 is a nullable
                // counted time.
                cmd.CommandText = StringTable.GetString1003();
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var exp = r.GetInt32(11);
                    var scn = r.GetInt32(12);
                    var isCounted = r.GetBoolean(13);
                    // Difference is scanned minus expected for every line, but only counted lines
                    // feed the summary; for example expected 5 and scanned 3 on a counted line
                    // adds 1 to differing and 2 to discrepancy, while the same figures on an
                    // uncounted line still show -2 but add nothing.
                    var diff = scn - exp;
                    if (isCounted)
                    {
                        counted++;
                        scanned += scn;
                        if (diff != 0) differing++;
                        // Casting to long before Math.Abs keeps the absolute value and the running
                        // total clear of int overflow.
                        discrepancy += Math.Abs((long)diff);
                    }
                    lines.Add(new
                    {
                        id = r.GetInt64(0),
                        variantId = r.GetInt64(1),
                        productName = r.GetString(2),
                        productSku = r.GetString(3),
                        category = r.GetString(4),
                        color = r.GetString(5),
                        colorHex = r.GetString(6),
                        size = r.GetString(7),
                        variantSku = r.GetString(8),
                        barcode = r.GetString(9),
                        scanCode = r.GetString(10),
                        expected = exp,
                        scanned = scn,
                        isCounted,
                        difference = diff,
                        countedAt = r.IsDBNull(14) ? (DateTimeOffset?)null : r.GetFieldValue<DateTimeOffset>(14),
                    });
                }
            }

            // uncountedLines is derived as all lines minus counted lines, so the two always add up
            // to totalLines.
            return Ok(new
            {
                session = header,
                lines,
                summary = new
                {
                    totalLines = lines.Count,
                    countedLines = counted,
                    uncountedLines = lines.Count - counted,
                    totalScanned = scanned,
                    differentLines = differing,
                    differencePieces = discrepancy
                }
            });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1006() + ex.Message);
        }
    }

    public string ScanItem(int stocktakeId, string code)
    {
        // A null code becomes empty and surrounding whitespace is removed, so a blank scan fails
        // before touching the database.
        code = (code ?? "").Trim();
        if (code.Length == 0) return Fail(StringTable.GetString1009());
        try
        {
            using var conn = ConnectionProvider.OpenConnection();
            using var tx = conn.BeginTransaction();

            var matches = new List<(long LineId, string Desc, int Expected)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // A code matches either the variant SKU or any mapped barcode; the LEFT JOIN keeps
                // variants without barcodes so SKU matches still work. Only a session still in
                // progress has lines to match. The third column is the variant's current stock in
                // the session's branch.
                cmd.CommandText = @"
SELECT l.line_id, p.name || ' ' || COALESCE(v.sku,''),
       (SELECT i.quantity FROM erp_inventory i JOIN erp_stocktakes s
        ON s.stocktake_id = l.stocktake_id AND i.branch_id = s.branch_id
        WHERE i.variant_id = l.variant_id LIMIT 1)
FROM erp_stocktake_lines l
JOIN erp_stocktakes st ON st.stocktake_id = l.stocktake_id AND st.status = 'in_progress'
JOIN erp_product_variants v ON v.variant_id = l.variant_id
JOIN erp_products p ON p.product_id = v.product_id
LEFT JOIN erp_product_variant_barcodes_map bc ON bc.variant_id = v.variant_id
WHERE l.stocktake_id = @sid AND (v.sku = @c OR bc.barcode = @c)";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                cmd.Parameters.AddWithValue("@c", code);
                using var r = cmd.ExecuteReader();
                while (r.Read()) matches.Add((r.GetInt64(0), r.GetString(1), r.GetInt32(2)));
            }

            if (matches.Count == 0) return Fail(StringTable.GetString1010());

            // A variant with several barcodes gives one row per barcode for the same line, so rows
            // are reduced to distinct lines and exactly one is required; a code that matches two
            // lines is ambiguous and the scan fails.
            var inBranch = matches.DistinctBy(item => item.LineId).ToList();
            if (inBranch.Count != 1) return Fail(StringTable.GetString1011());

            int scannedTotal;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The increment happens in SQL and RETURNING gives the new total, so a line at 2
                // becomes 3 and 3 is reported back.
                cmd.CommandText = "UPDATE erp_stocktake_lines SET scanned_qty = scanned_qty + 1, updated_at = now() WHERE line_id = @lid RETURNING scanned_qty";
                cmd.Parameters.AddWithValue("@lid", inBranch[0].LineId);
                scannedTotal = Convert.ToInt32(cmd.ExecuteScalar());
            }

            tx.Commit();
            return Ok(new { lineId = inBranch[0].LineId, quantity = scannedTotal, productName = inBranch[0].Desc });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1014() + ex.Message);
        }
    }

    public string SetLineQuantity(int stocktakeId, int lineId, int quantity)
    {
        // Zero is allowed, so a typed quantity can reset a line to nothing scanned.
        if (quantity < 0) return Fail(StringTable.GetString817());
        try
        {
            using var conn = ConnectionProvider.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Both stocktake_id and line_id must match, and the session must still be in progress,
            // so a line id from another session or a closed session updates no row and produces
            // Fail; as a single statement it needs no explicit transaction.
            cmd.CommandText = "UPDATE erp_stocktake_lines SET scanned_qty = @q, updated_at = now() WHERE stocktake_id = @sid AND line_id = @lid AND stocktake_id IN (SELECT stocktake_id FROM erp_stocktakes WHERE status = 'in_progress')";
            cmd.Parameters.AddWithValue("@q", quantity);
            cmd.Parameters.AddWithValue("@sid", stocktakeId);
            cmd.Parameters.AddWithValue("@lid", lineId);
            if (cmd.ExecuteNonQuery() == 0) return Fail(StringTable.GetString1016());
            return Ok(null);
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1017() + ex.Message);
        }
    }

    // ── Completion ──────────────────────────────────────────────────────────

    public string CompleteStocktake(int stocktakeId, bool zeroUncounted, int actorUserId)
    {
        try
        {
            using var conn = ConnectionProvider.OpenConnection();
            using var tx = conn.BeginTransaction();

            long branchId;
            string branchName;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT s.branch_id, b.name FROM erp_stocktakes s JOIN erp_branches b ON b.branch_id = s.branch_id WHERE s.stocktake_id = @sid AND s.status = 'in_progress' FOR UPDATE OF s";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                using var r = cmd.ExecuteReader();
                // An unknown, completed or cancelled session fails here and the transaction is
                // dropped without changes; the row lock makes a second completion wait and then fail.
                if (!r.Read()) return Fail(StringTable.GetString1019());
                branchId = r.GetInt64(0);
                branchName = r.GetString(1);
            }

            // With zeroUncounted a StringTable statement is run for the session; otherwise
            // completion is refused while any line is still uncounted.
            if (zeroUncounted)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = StringTable.GetString1020();
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Lines still at scanned_qty 0 count as uncounted here; for example three such
                // lines put 3 into the Fail message and nothing is written.
                cmd.CommandText = "SELECT count(*) FROM erp_stocktake_lines WHERE stocktake_id = @sid AND scanned_qty = 0";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                long uncounted = (long)(cmd.ExecuteScalar() ?? 0L);
                if (uncounted > 0)
                    return Fail(StringTable.GetString1022() + uncounted + StringTable.GetString1023());
            }

            var applied = new List<StocktakeLine>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Returns one row per line with display names; the LEFT JOINs with COALESCE turn a
                // missing SKU, color or size into an empty string for the report.
                cmd.CommandText = @"
SELECT l.variant_id, l.expected_qty, l.scanned_qty, p.name, COALESCE(p.sku,''), COALESCE(c.name,''), COALESCE(sz.name,'')
FROM erp_stocktake_lines l
JOIN erp_product_variants v ON v.variant_id = l.variant_id
JOIN erp_products p ON p.product_id = v.product_id
LEFT JOIN erp_product_variant_options_mtm pvc ON pvc.variant_id = v.variant_id AND pvc.option_type = 'color'
LEFT JOIN erp_product_colors c ON c.color_id = pvc.option_id
LEFT JOIN erp_product_variant_options_mtm pvs ON pvs.variant_id = v.variant_id AND pvs.option_type = 'size'
LEFT JOIN erp_product_sizes sz ON sz.size_id = pvs.option_id
WHERE l.stocktake_id = @sid";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    applied.Add(new(
                        r.GetInt64(0),
                        r.GetInt32(1),
                        r.GetInt32(2),
                        r.GetString(3),
                        r.GetString(4),
                        r.GetString(5),
                        r.GetString(6)
                    ));
            }

            // Lines whose count differs from the snapshot; they decide whether an actor and
            // recipients are needed and fill the discrepancy report.
            var realDiffs = applied.Where(x => x.Scanned != x.Expected).ToList();

            string actorName = string.Empty;
            string actorEmail = string.Empty;
            string adminEmail = string.Empty;
            // Actor name and mail addresses are required only when there is a difference to
            // report; if they are missing, completion fails and rolls back.
            if (realDiffs.Count > 0)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = StringTable.GetString1025();
                    cmd.Parameters.AddWithValue("@id", actorUserId);
                    actorName = cmd.ExecuteScalar() as string ?? string.Empty;
                }

                // An actor id that yields no name, or an empty one, stops completion before any
                // stock is changed.
                if (actorName.Length == 0) return Fail(StringTable.GetString1026());

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // auth_email is taken from the auth_admin_tokens row with the highest id,
                    // paired with the recipients in erp_settings; no row, or either value blank,
                    // fails completion.
                    cmd.CommandText = "SELECT t.auth_email, s.admin_email_recipients FROM erp_settings s, auth_admin_tokens t ORDER BY t.auth_token_id DESC LIMIT 1";
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        actorEmail = r.GetString(0).Trim();
                        adminEmail = r.GetString(1).Trim();
                    }
                    if (actorEmail.Length == 0 || adminEmail.Length == 0)
                        return Fail(StringTable.GetString1027());
                }
            }

            var correctionsMade = 0;
            // Every line is written back, not only differing ones, so branch stock ends equal to
            // the counted figures.
            foreach (var row in applied)
            {
                var diff = row.Scanned - row.Expected;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Upsert on branch and variant: an existing row gets its quantity replaced, a
                    // missing one is inserted with zero base cost and markup in the current fiscal
                    // year. For example expected 10 and scanned 8 sets quantity 8 with a diff of
                    // -2.
                    cmd.CommandText = @"
INSERT INTO erp_inventory(branch_id, variant_id, fiscal_year_id, base_cost, markup_percent, quantity)
VALUES (@bi, @v, (SELECT fiscal_year_id FROM erp_fiscal_years WHERE is_current LIMIT 1), 0, 0, @q)
ON CONFLICT (branch_id, variant_id) DO UPDATE SET quantity = EXCLUDED.quantity";
                    cmd.Parameters.AddWithValue("@bi", branchId);
                    cmd.Parameters.AddWithValue("@v", row.VariantId);
                    cmd.Parameters.AddWithValue("@q", row.Scanned);
                    cmd.ExecuteNonQuery();
                }

                // Only a real difference produces an adjustment row.
                if (diff != 0)
                {
                    correctionsMade++;
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    // The adjustment statement from StringTable receives branch, variant, the
                    // signed difference and the session id.
                    cmd.CommandText = StringTable.GetString1028();
                    cmd.Parameters.AddWithValue("@bi", branchId);
                    cmd.Parameters.AddWithValue("@v", row.VariantId);
                    cmd.Parameters.AddWithValue("@d", diff);
                    cmd.Parameters.AddWithValue("@sid", stocktakeId);
                    cmd.ExecuteNonQuery();
                }
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The session is marked completed only after all stock writes, in the same
                // transaction.
                cmd.CommandText = "UPDATE erp_stocktakes SET status = 'completed', completed_at = now() WHERE stocktake_id = @sid";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                cmd.ExecuteNonQuery();
            }

            // The actor id is passed here, so the completion audit records who completed the
            // count.
            WriteAudit(conn, tx, "stocktake.completed", stocktakeId,
                new { branchId, adjustments = correctionsMade }, actorUserId);

            if (realDiffs.Count > 0)
            {
                var body = new System.Text.StringBuilder();
                body.AppendLine(StringTable.GetString1031());
                body.AppendLine(StringTable.GetString1032() + stocktakeId);
                body.AppendLine(StringTable.GetString941() + branchName);
                body.AppendLine(StringTable.GetString1033() + actorName);
                // The timestamp uses the local clock with a format string from StringTable.
                body.AppendLine(StringTable.GetString951() + DateTime.Now.ToString(StringTable.GetString576()));
                body.AppendLine(StringTable.GetString1034() + realDiffs.Count);
                foreach (var x in realDiffs)
                {
                    var delta = x.Scanned - x.Expected;
                    body.AppendLine();
                    body.AppendLine(StringTable.GetString601() + x.ProductName + StringTable.GetString114() + x.Sku);
                    body.AppendLine(StringTable.GetString1035() + x.Color + StringTable.GetString944() + x.Size);
                    // Each differing line shows expected, scanned and the signed delta; a positive
                    // delta gets one StringTable prefix and a negative one the other, while the
                    // number keeps its own minus sign.
                    body.AppendLine(StringTable.GetString1036() + x.Expected + StringTable.GetString1037() + x.Scanned + StringTable.GetString1038() + (delta > 0 ? StringTable.GetString671() : StringTable.GetString116()) + delta);
                }

                // Commit happens before the mail step, so the mail outcome cannot undo the stock
                // changes.
                tx.Commit();

                // The result's Success is reported as ownerNotified and its negation as
                // notificationQueued.
                var mail = ReportScheduler.QueueAndSend(actorEmail, adminEmail, [body.ToString().TrimEnd()]);
                return Ok(new { adjustments = correctionsMade, ownerNotified = mail.Success, notificationQueued = !mail.Success });
            }

            // With no differences no mail is sent and both flags are false.
            tx.Commit();
            return Ok(new { adjustments = correctionsMade, ownerNotified = false, notificationQueued = false });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1039() + ex.Message);
        }
    }

    public string CancelStocktake(int stocktakeId)
    {
        try
        {
            using var conn = ConnectionProvider.OpenConnection();
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Only sessions still in progress change; completed, cancelled or unknown ids
                // affect zero rows and get Fail. completed_at is also stamped on cancel.
                cmd.CommandText = "UPDATE erp_stocktakes SET status = 'cancelled', completed_at = now() WHERE stocktake_id = @sid AND status = 'in_progress'";
                cmd.Parameters.AddWithValue("@sid", stocktakeId);
                if (cmd.ExecuteNonQuery() == 0) return Fail(StringTable.GetString1041());
            }
            // No actor is passed, so this audit row stores a NULL actor with empty details.
            WriteAudit(conn, tx, "stocktake.cancelled", stocktakeId, new { });
            tx.Commit();
            return Ok(null);
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1043() + ex.Message);
        }
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    private static void WriteAudit(NpgsqlConnection conn, NpgsqlTransaction tx, string action,
        long stocktakeId, object details, long? actorUserId = null)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO erp_audit_log(actor_id, action, entity_type, entity_id, details) VALUES (@u, @a, 'stocktake', @id, @d::jsonb)";
        // Null, zero or negative actor ids are stored as NULL; the explicit Bigint type gives the
        // DBNull a column type.
        cmd.Parameters.Add("@u", NpgsqlTypes.NpgsqlDbType.Bigint).Value =
            actorUserId is > 0 ? actorUserId.Value : DBNull.Value;
        cmd.Parameters.AddWithValue("@a", action);
        cmd.Parameters.AddWithValue("@id", stocktakeId);
        // Details are serialized with the shared options and cast to jsonb in SQL.
        cmd.Parameters.Add("@d", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(details, _json);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Statuses outside the three known values are returned unchanged as their own label.
    /// </summary>
    private static string StatusLabel(string status) => status switch
    {
        "in_progress" => StringTable.GetString1046(),
        "completed" => StringTable.GetString1047(),
        "cancelled" => StringTable.GetString1048(),
        _ => status,
    };

    private static void AddText(NpgsqlCommand cmd, string name, string? value)
    {
        var param = cmd.Parameters.Add(name, NpgsqlTypes.NpgsqlDbType.Text);
        // Blank or whitespace text is stored as NULL, anything else trimmed; for example "  late
        // shift " is stored as "late shift".
        param.Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    }

    /// <summary>
    /// Success envelope: success true plus data, which may be null for commands with nothing to
    /// return.
    /// </summary>
    private static string Ok(object? data) => JsonSerializer.Serialize(new { success = true, data }, _json);

    /// <summary>
    /// Failure envelope: success false plus the error text and no data property.
    /// </summary>
    private static string Fail(string error) => JsonSerializer.Serialize(new { success = false, error }, _json);

    /// <summary>
    /// One line as read at completion; the positional constructor order must match the reader
    /// columns 0 to 6.
    /// </summary>
    private sealed record StocktakeLine(long VariantId, int Expected, int Scanned, string ProductName, string Sku, string Color, string Size);
}
