/*
 * Serves the branch order screens: every public method opens its own connection, runs its SQL from
 * StringTable, and returns a JSON envelope built by Ok or Fail instead of throwing. LoadData is
 * read-only and computes its summary in memory from the rows it reads. CreateOrder, SettleOrder,
 * CompleteOrder and CancelOrder each do all their writes inside one transaction and call Commit as
 * their last database step. Any early return or exception therefore discards every write made so
 * far. CreateOrder takes stock out and CancelOrder puts it back, each logging a movement through
 * RecordMovement. Every state change ends with an audit row from RecordAudit.
 */
using System.Text.Json;
using Npgsql;
using Persistence;
using Resources;

namespace ElroRia;

/// <summary>
/// Encargos / online orderings. Submitting an order immediately subtracts the stock from the
/// branch so other sales can't double-book it, settling takes payment and records it as a sale,
/// cancelling returns the stock, completing just changes its state.
/// </summary>
public sealed class OnlineOrdersService
{
    /// <summary>
    /// Shared by Ok, Fail and item parsing. When reading, the camel-case policy plus the default
    /// case-sensitive matching means the items JSON must use keys like "variantId" and "quantity".
    /// Any other spelling leaves the values at 0, and those entries are then filtered out.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// One line of the incoming itemsJson. It is also reused for the merged per-variant quantities
    /// after CreateOrder groups duplicates.
    /// </summary>
    private sealed class OrderItem
    {
        public long VariantId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// A branchId of zero or below means no branch was chosen, and the first branch row returned is
    /// used instead. All reads share one connection with no transaction, and any failure, including
    /// a reflection miss in Prop, is turned into a Fail message.
    /// </summary>
    public string LoadData(int branchId)
    {
        try
        {
            using var connection = ConnectionProvider.OpenConnection();

            // The mapper reads columns by position, so the query must return id, name and the
            // boolean flag in that order.
            var branchRows = ReadList(connection, StringTable.GetString966(), r =>
                new { Id = r.GetInt64(0), Name = r.GetString(1), IsMain = r.GetBoolean(2) });
            // With no branch rows there is nothing to default to, so this stops before
            // effectiveBranch is computed.
            if (branchRows.Count == 0)
                return Fail(StringTable.GetString923());

            // The branch id is read back through Prop because the rows are anonymous objects.
            // Convert.ToInt32 throws on an id above int range, and the catch below reports it.
            var effectiveBranch = branchId > 0 ? branchId : Convert.ToInt32(Prop(branchRows[0], StringTable.GetString1093()));

            // The payment method list is passed to the caller unchanged. SettleOrder validates the
            // chosen key with its own query.
            var paymentMethods = ReadList(connection, StringTable.GetString1138(), r =>
                new { Key = r.GetString(0), Name = r.GetString(1) });

            var rows = new List<object>();
            using (var cmd = connection.CreateCommand())
            {
                // Column positions 0 to 22 in the mapping below must match this query's select
                // list exactly. A shift would misassign fields or throw on a type mismatch.
                cmd.CommandText = StringTable.GetString1139();
                cmd.Parameters.AddWithValue(StringTable.GetString160(), effectiveBranch);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    rows.Add(new
                    {
                        Id = reader.GetInt64(0),
                        OrderNo = reader.GetString(1),
                        ExternalNo = reader.GetString(2),
                        CustomerName = reader.GetString(3),
                        CustomerPhone = reader.GetString(4),
                        Channel = reader.GetString(5),
                        Status = reader.GetString(6),
                        PaymentStatus = reader.GetString(7),
                        Subtotal = reader.GetDecimal(8),
                        DeliveryFee = reader.GetDecimal(9),
                        Total = reader.GetDecimal(10),
                        TotalText = FormatMoney(reader.GetDecimal(10)),
                        PaymentMethod = reader.GetString(11),
                        PaymentMethodName = reader.GetString(12),
                        CreatedAt = reader.GetFieldValue<DateTimeOffset>(13),
                        PaidAt = reader.IsDBNull(14) ? (DateTimeOffset?)null : reader.GetFieldValue<DateTimeOffset>(14),
                        CompletedAt = reader.IsDBNull(15) ? (DateTimeOffset?)null : reader.GetFieldValue<DateTimeOffset>(15),
                        BranchName = reader.GetString(16),
                        Notes = reader.GetString(17),
                        ItemsText = reader.GetString(18),
                        Pieces = reader.GetInt64(19),
                        DeliveryAddress = reader.GetString(20),
                        NearestLandmark = reader.GetString(21),
                        CustomerId = reader.IsDBNull(22) ? (long?)null : reader.GetInt64(22)
                    });
                }
            }
            // The same status value that SettleOrder and CancelOrder require defines this pending
            // list. Both summary lists are filtered in memory from the rows already read, not
            // queried again.
            var pending = rows.Where(r => (string)Prop(r, StringTable.GetString1440()) == StringTable.GetString1173()).ToList();
            var archived = rows.Where(r => (string)Prop(r, StringTable.GetString1441()) == StringTable.GetString687()).ToList();
            // Summary example: two pending orders holding 3 and 2 pieces with totals 150.00 and
            // 80.00 give PendingOrders 2, ReservedPieces 5 and AwaitingAmount 230.00, formatted by
            // FormatMoney. CollectedAmount sums only the archived list.
            return Ok(new
            {
                Branches = branchRows,
                SelectedBranchId = effectiveBranch,
                PaymentMethods = paymentMethods,
                Orders = rows,
                Summary = new
                {
                    PendingOrders = pending.Count,
                    ReservedPieces = pending.Sum(r => Convert.ToInt64(Prop(r, StringTable.GetString1442()))),
                    AwaitingAmount = FormatMoney(pending.Sum(r => (decimal)Prop(r, StringTable.GetString1443()))),
                    CollectedAmount = FormatMoney(archived.Sum(r => (decimal)Prop(r, StringTable.GetString1443())))
                }
            });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1140() + ex.Message);
        }
    }

    /// <summary>
    /// Steps run in a fixed order inside one transaction: validate inputs, resolve the customer and
    /// address, insert the header, then reserve stock and insert lines item by item. After that it
    /// computes discount, upcharge and total, writes the totals back to the header, and audits.
    /// Because the header is inserted before the totals are known, the totals update near the end
    /// is what completes the row.
    /// </summary>
    public string CreateOrder(int branchId, int userId, int customerId, string deliveryAddress, string nearestLandmark,
        string channel, string externalNo, string itemsJson, double manualDiscount, double deliveryFee, string notes)
    {
        // These checks run before any connection is opened, so bad ids, a negative discount or a
        // negative fee cost no database work.
        if (branchId <= 0 || userId <= 0)
            return Fail(StringTable.GetString1141());
        if (manualDiscount < 0)
            return Fail(StringTable.GetString1102());
        if (deliveryFee < 0)
            return Fail(StringTable.GetString1142());

        List<OrderItem>? rawItems;
        // Malformed JSON and a null itemsJson both throw here and become the same Fail message. A
        // literal JSON null deserializes to null and is treated as an empty list below.
        try { rawItems = JsonSerializer.Deserialize<List<OrderItem>>(itemsJson, JsonOptions); }
        catch { return Fail(StringTable.GetString1143()); }
        // Entries with a non-positive id or quantity are dropped, and repeats of a variant are
        // merged. Example: [{5,2},{5,3},{7,0}] becomes a single item with variant 5 and quantity
        // 5, which gives one stock check and one order line per variant.
        var items = (rawItems ?? new()).Where(i => i.VariantId > 0 && i.Quantity > 0)
            .GroupBy(i => i.VariantId)
            .Select(g => new OrderItem { VariantId = g.Key, Quantity = g.Sum(i => i.Quantity) })
            .ToList();
        // This also catches lists where every entry was filtered out.
        if (items.Count == 0)
            return Fail(StringTable.GetString1144());

        try
        {
            using var connection = ConnectionProvider.OpenConnection();
            // Disposing this transaction without Commit rolls it back. So every return Fail below,
            // including one halfway through the item loop, undoes the header, stock updates and
            // lines already written.
            using var transaction = connection.BeginTransaction();

            bool customerRequired;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1145();
                // A null scalar counts as required, so a missing setting makes the stricter rule
                // apply.
                customerRequired = (bool)(cmd.ExecuteScalar() ?? true);
            }
            // Without a customer the name, phone, address and reference keep the GetString116
            // value. The address and reference must then be typed in for this order to pass the
            // checks below.
            if (customerRequired && customerId <= 0)
                return Fail(StringTable.GetString1146());

            // Cliente: su dirección/referencia habitual sirve de respaldo si el cliente no
            // escribió una propia en este encargo.
            var clienteNombre = StringTable.GetString116();
            var clienteTelefono = StringTable.GetString116();
            var clienteDireccion = StringTable.GetString116();
            var clienteReferencia = StringTable.GetString116();
            // A customerId that matches no row fails the order rather than falling back to no
            // customer.
            if (customerId > 0)
            {
                using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1147();
                cmd.Parameters.AddWithValue(StringTable.GetString128(), customerId);
                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                    return Fail(StringTable.GetString1110());
                clienteNombre = reader.GetString(0);
                clienteTelefono = reader.GetString(1);
                clienteDireccion = reader.GetString(2);
                clienteReferencia = reader.GetString(3);
            }
            // A typed value wins and is trimmed. Only blank input falls back to the customer's
            // stored value, which is used as read, without trimming.
            deliveryAddress = string.IsNullOrWhiteSpace(deliveryAddress) ? clienteDireccion : deliveryAddress.Trim();
            nearestLandmark = string.IsNullOrWhiteSpace(nearestLandmark) ? clienteReferencia : nearestLandmark.Trim();
            if (deliveryAddress.Length == 0)
                return Fail(StringTable.GetString1148());
            if (nearestLandmark.Length == 0)
                return Fail(StringTable.GetString1149());
            // The length limits apply to the final values, whether typed or taken from the
            // customer record.
            if (deliveryAddress.Length > 500 || nearestLandmark.Length > 300)
                return Fail(StringTable.GetString1150());

            // The number is drawn inside the transaction. The formatted orderNo goes into the
            // header and into the note of every stock movement.
            var seq = NextSequence(connection, transaction, StringTable.GetString1151());
            var orderNo = seq.ToString(StringTable.GetString260());

            long orderId;
            using (var header = connection.CreateCommand())
            {
                header.Transaction = transaction;
                header.CommandText = StringTable.GetString1152();
                header.Parameters.AddWithValue(StringTable.GetString1153(), orderNo);
                AddOptionalText(header, StringTable.GetString1154(), externalNo);
                header.Parameters.AddWithValue(StringTable.GetString160(), branchId);
                header.Parameters.AddWithValue(StringTable.GetString135(), userId);
                // The customer column gets an explicit Bigint type so that DBNull can be sent when
                // no customer was chosen.
                header.Parameters.Add(StringTable.GetString729(), NpgsqlTypes.NpgsqlDbType.Bigint).Value =
                    customerId > 0 ? customerId : DBNull.Value;
                header.Parameters.AddWithValue(StringTable.GetString1125(), clienteNombre);
                header.Parameters.AddWithValue(StringTable.GetString152(), clienteTelefono);
                header.Parameters.AddWithValue(StringTable.GetString1155(), deliveryAddress);
                header.Parameters.AddWithValue(StringTable.GetString742(), nearestLandmark);
                header.Parameters.AddWithValue(StringTable.GetString1156(), NormalizeChannel(channel));
                // The double fee is converted to decimal and rounded with the default midpoint
                // rule, which is to even: 1.125 becomes 1.12. The same expression is used again
                // for grandTotal, so both stay equal.
                header.Parameters.AddWithValue(StringTable.GetString1157(), Math.Round((decimal)deliveryFee, 2));
                AddOptionalText(header, StringTable.GetString744(), notes);
                // The header insert must return the new id. Without it the throw lands in the
                // catch and the transaction is never committed.
                orderId = (long)(header.ExecuteScalar() ?? throw new InvalidOperationException());
            }

            // rawTotal accumulates the rounded unit price times quantity for each line, before any
            // order discount.
            decimal rawTotal = 0m;
            foreach (var item in items)
            {
                string name; decimal price; int stock;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = StringTable.GetString1158();
                    cmd.Parameters.AddWithValue(StringTable.GetString160(), branchId);
                    cmd.Parameters.AddWithValue(StringTable.GetString828(), item.VariantId);
                    using var reader = cmd.ExecuteReader();
                    if (!reader.Read())
                        return Fail(StringTable.GetString1159());
                    name = reader.GetString(0);
                    // The second column is reduced by the third as a percentage and rounded to
                    // cents. Example: 200.00 with 15 gives 200.00 × 0.85 = 170.00. This price is
                    // stored on the line and reused by SettleOrder.
                    price = Math.Round(reader.GetDecimal(1) * (1m - reader.GetDecimal(2) / 100m), 2);
                    stock = reader.GetInt32(3);
                }
                // The failure message includes the variant name and the stock on hand, so the
                // caller can see which line is short.
                if (stock < item.Quantity)
                    return Fail(StringTable.GetString1117() + name + StringTable.GetString1118() + stock + StringTable.GetString1119());
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = StringTable.GetString1160();
                    cmd.Parameters.AddWithValue(StringTable.GetString1161(), item.Quantity);
                    cmd.Parameters.AddWithValue(StringTable.GetString160(), branchId);
                    cmd.Parameters.AddWithValue(StringTable.GetString828(), item.VariantId);
                    // The stock update must change exactly one row. Any other count fails the
                    // order and rolls back the stock already taken for earlier items.
                    if (cmd.ExecuteNonQuery() != 1)
                        return Fail(StringTable.GetString1131() + name + StringTable.GetString1132());
                }
                using (var line = connection.CreateCommand())
                {
                    line.Transaction = transaction;
                    line.CommandText = StringTable.GetString1162();
                    line.Parameters.AddWithValue(StringTable.GetString1163(), orderId);
                    line.Parameters.AddWithValue(StringTable.GetString828(), item.VariantId);
                    line.Parameters.AddWithValue(StringTable.GetString1161(), item.Quantity);
                    line.Parameters.AddWithValue(StringTable.GetString451(), price);
                    line.ExecuteNonQuery();
                }
                // The negative quantity logs the stock taken out, with the order id as reference.
                // CancelOrder later logs the matching positive movement.
                RecordMovement(connection, transaction, branchId, item.VariantId, -item.Quantity, StringTable.GetString472(), orderId, StringTable.GetString1164() + orderNo);
                rawTotal += price * item.Quantity;
            }

            // The manual discount is rounded away from zero, so 2.345 becomes 2.35. It may equal
            // rawTotal, which makes compra zero, but it may not exceed it.
            var descuento = Math.Round((decimal)manualDiscount, 2, MidpointRounding.AwayFromZero);
            if (descuento > rawTotal)
                return Fail(StringTable.GetString1165());

            // La entrega y el upcharge son por encargo (una vez), no por línea.
            decimal upchargePct; bool upchargeEnabled, upchargeIncluded;
            using (var costing = connection.CreateCommand())
            {
                costing.Transaction = transaction;
                costing.CommandText = StringTable.GetString1166();
                using var reader = costing.ExecuteReader();
                // The result of Read is not checked, so the settings query must return one row.
                // Otherwise the Get calls throw and the order is rolled back.
                reader.Read();
                upchargePct = reader.GetDecimal(0);
                upchargeEnabled = reader.GetBoolean(1);
                upchargeIncluded = reader.GetBoolean(2);
            }
            var compra = rawTotal - descuento;
            // No upcharge applies when upchargeEnabled is false or the percentage is zero or below.
            // When upchargeIncluded is true, the upcharge is taken out of compra: 110.00 at 10 gives
            // 110 × 10 / 110 = 10.00. Otherwise it is added on top: 100.00 at 10 gives 10.00.
            decimal upchargeAmount = !upchargeEnabled || upchargePct <= 0m ? 0m
                : upchargeIncluded ? Math.Round(compra * upchargePct / (100m + upchargePct), 2, MidpointRounding.AwayFromZero)
                : Math.Round(compra * upchargePct / 100m, 2, MidpointRounding.AwayFromZero);
            // The upcharge adds to the total only when upchargeIncluded is false. Example: compra
            // 100.00, upcharge 10.00 and fee 5.00 give 115.00. With upchargeIncluded true, compra
            // 110.00 and fee 5.00 give 115.00, and the 10.00 is only recorded.
            var grandTotal = compra + (upchargeIncluded ? 0m : upchargeAmount) + Math.Round((decimal)deliveryFee, 2);

            // This update fills in the amounts the header insert could not know. SettleOrder later
            // reads these same four values back to build the sale.
            using (var totals = connection.CreateCommand())
            {
                totals.Transaction = transaction;
                totals.CommandText = StringTable.GetString1167();
                totals.Parameters.AddWithValue(StringTable.GetString1127(), rawTotal);
                totals.Parameters.AddWithValue(StringTable.GetString871(), descuento);
                totals.Parameters.AddWithValue(StringTable.GetString870(), upchargeAmount);
                totals.Parameters.AddWithValue(StringTable.GetString1126(), grandTotal);
                totals.Parameters.AddWithValue(StringTable.GetString128(), orderId);
                totals.ExecuteNonQuery();
            }

            // The audit is written in the same transaction, so it exists only if the order
            // commits.
            RecordAudit(connection, transaction, userId, StringTable.GetString1168(), orderId, new { OrderNo = orderNo, Total = grandTotal });
            transaction.Commit();
            return Ok(new { OrderId = orderId, OrderNo = orderNo, TotalText = FormatMoney(grandTotal) });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1169() + ex.Message);
        }
    }

    /// <summary>
    /// Turns an order into a sale without touching stock, since stock was already taken at
    /// creation. The order must still have the pending status value. The sale header, sale lines,
    /// payment and order update are written in that order because each later step needs saleId from
    /// the first.
    /// </summary>
    public string SettleOrder(long orderId, int userId, string paymentMethod)
    {
        if (orderId <= 0 || userId <= 0)
            return Fail(StringTable.GetString1170());
        try
        {
            using var connection = ConnectionProvider.OpenConnection();
            using var transaction = connection.BeginTransaction();
            // All amounts come from the stored order, not from the caller. The sale repeats
            // exactly what CreateOrder saved.
            long branchId; decimal rawTotal, descuento, upchargeAmount, grandTotal; string orderNo, status, customerName, customerPhone, externalNo; long? customerId;
            using (var check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText = StringTable.GetString1171();
                check.Parameters.AddWithValue(StringTable.GetString128(), orderId);
                using var reader = check.ExecuteReader();
                if (!reader.Read())
                    return Fail(StringTable.GetString1172());
                branchId = reader.GetInt64(0);
                rawTotal = reader.GetDecimal(1);
                descuento = reader.GetDecimal(2);
                upchargeAmount = reader.GetDecimal(3);
                grandTotal = reader.GetDecimal(4);
                orderNo = reader.GetString(5);
                status = reader.GetString(6);
                customerName = reader.GetString(7);
                customerPhone = reader.GetString(8);
                externalNo = reader.GetString(9);
                customerId = reader.IsDBNull(10) ? null : reader.GetInt64(10);
            }
            // An order already settled, completed or cancelled has a different status and is
            // refused here.
            if (status != StringTable.GetString1173())
                return Fail(StringTable.GetString1174());

            using (var method = connection.CreateCommand())
            {
                method.Transaction = transaction;
                method.CommandText = StringTable.GetString1175();
                method.Parameters.AddWithValue(StringTable.GetString1112(), paymentMethod ?? StringTable.GetString116());
                // A null paymentMethod is replaced before the lookup. A false or null result
                // refuses the settlement before any sale is created.
                if (!(bool)(method.ExecuteScalar() ?? false))
                    return Fail(StringTable.GetString1113());
            }

            // Stock ya salió al enviar el pedido: el pago en esta fase no mueve inventario.

            var sequence = NextSequence(connection, transaction, StringTable.GetString1123());
            // The sale number comes from its own counter, separate from the order counter, and is
            // returned as InvoiceNo.
            var saleNo = sequence.ToString(StringTable.GetString260());
            long saleId;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1176();
                cmd.Parameters.AddWithValue(StringTable.GetString256(), saleNo);
                cmd.Parameters.AddWithValue(StringTable.GetString160(), branchId);
                cmd.Parameters.Add(StringTable.GetString1125(), NpgsqlTypes.NpgsqlDbType.Bigint).Value =
                    customerId.HasValue ? customerId.Value : DBNull.Value;
                cmd.Parameters.AddWithValue(StringTable.GetString135(), userId);
                cmd.Parameters.AddWithValue(StringTable.GetString1126(), grandTotal);
                cmd.Parameters.AddWithValue(StringTable.GetString1127(), rawTotal);
                cmd.Parameters.AddWithValue(StringTable.GetString871(), descuento);
                cmd.Parameters.AddWithValue(StringTable.GetString870(), upchargeAmount);
                // The sale note joins the order number, customer name and phone with the same
                // separator. The external number is appended only when it is non-empty.
                cmd.Parameters.AddWithValue(StringTable.GetString744(), StringTable.GetString1177() + orderNo + StringTable.GetString1178() + customerName +
                    StringTable.GetString1178() + customerPhone + (externalNo.Length > 0 ? StringTable.GetString1178() + externalNo : StringTable.GetString116()));
                saleId = (long)(cmd.ExecuteScalar() ?? throw new InvalidOperationException());
            }

            var lines = new List<(long VariantId, int Quantity, decimal Price)>();
            using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = StringTable.GetString1179();
                read.Parameters.AddWithValue(StringTable.GetString1163(), orderId);
                using var reader = read.ExecuteReader();
                while (reader.Read()) lines.Add((reader.GetInt64(0), reader.GetInt32(1), reader.GetDecimal(2)));
            }
            // remaining tracks how much of the order discount is not yet assigned to a line. This
            // guarantees the portions add up exactly to descuento.
            var remaining = descuento;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var lineTotal = line.Price * line.Quantity;
                // Each line gets its proportional share, rounded to cents, and the last line takes
                // whatever is left. Example: discount 10.00 and rawTotal 300.00 with lines of
                // 100.00 and 200.00 give 3.33 and then 6.67. If rawTotal is zero, the first line
                // takes the whole remaining amount.
                var portion = i == lines.Count - 1 || rawTotal == 0m
                    ? remaining
                    : Math.Round(descuento * lineTotal / rawTotal, 2, MidpointRounding.AwayFromZero);
                // The cap keeps rounding from assigning more than what is left, so no later
                // portion goes negative.
                portion = Math.Min(portion, remaining);
                remaining -= portion;
                using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1180();
                cmd.Parameters.AddWithValue(StringTable.GetString472(), saleId);
                cmd.Parameters.AddWithValue(StringTable.GetString828(), line.VariantId);
                cmd.Parameters.AddWithValue(StringTable.GetString829(), line.Quantity);
                cmd.Parameters.AddWithValue(StringTable.GetString451(), line.Price);
                cmd.Parameters.AddWithValue(StringTable.GetString871(), portion);
                cmd.ExecuteNonQuery();
            }

            // One payment row covers the whole grandTotal with the single method chosen.
            using (var pay = connection.CreateCommand())
            {
                pay.Transaction = transaction;
                pay.CommandText = StringTable.GetString1181();
                pay.Parameters.AddWithValue(StringTable.GetString472(), saleId);
                pay.Parameters.AddWithValue(StringTable.GetString1075(), paymentMethod ?? StringTable.GetString116());
                pay.Parameters.AddWithValue(StringTable.GetString1076(), grandTotal);
                pay.ExecuteNonQuery();
            }

            // The order row is updated with the method and the new sale id. This also moves it out
            // of the pending status that this method requires.
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1182();
                cmd.Parameters.AddWithValue(StringTable.GetString1075(), paymentMethod ?? StringTable.GetString116());
                cmd.Parameters.AddWithValue(StringTable.GetString472(), saleId);
                cmd.Parameters.AddWithValue(StringTable.GetString128(), orderId);
                cmd.ExecuteNonQuery();
            }

            RecordAudit(connection, transaction, userId, StringTable.GetString1183(), orderId, new { OrderNo = orderNo, InvoiceNo = saleNo, Total = grandTotal });
            transaction.Commit();
            return Ok(new { SaleId = saleId, InvoiceNo = saleNo, TotalText = FormatMoney(grandTotal) });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1184() + ex.Message);
        }
    }

    /// <summary>Retiro sin tocar stock; solo cambia el estado.</summary>

    public string CompleteOrder(long orderId, int userId)
    {
        // Only one command runs. If it returns no order number, whether null or DBNull, the method
        // fails and nothing is audited. Stock and payment are left untouched.
        try
        {
            using var connection = ConnectionProvider.OpenConnection();
            using var transaction = connection.BeginTransaction();
            string orderNo;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1185();
                cmd.Parameters.AddWithValue(StringTable.GetString128(), orderId);
                var result = cmd.ExecuteScalar() as string;
                if (result == null)
                    return Fail(StringTable.GetString1186());
                orderNo = result;
            }
            RecordAudit(connection, transaction, userId, StringTable.GetString1187(), orderId, new { OrderNo = orderNo });
            transaction.Commit();
            return Ok(new { OrderNo = orderNo });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1188() + ex.Message);
        }
    }

    /// <summary>
    /// Cancels an encargo: branch stock goes back.
    /// </summary>

    public string CancelOrder(long orderId, int userId)
    {
        // Only orders with the pending status value can be cancelled, so a settled order cannot
        // return its stock this way. All line quantities are read first, then restored one by one,
        // and only after that is the order's status updated.
        try
        {
            using var connection = ConnectionProvider.OpenConnection();
            using var transaction = connection.BeginTransaction();
            long branchId; string orderNo, status;
            using (var check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText = StringTable.GetString1189();
                check.Parameters.AddWithValue(StringTable.GetString128(), orderId);
                using var reader = check.ExecuteReader();
                if (!reader.Read())
                    return Fail(StringTable.GetString1172());
                branchId = reader.GetInt64(0);
                orderNo = reader.GetString(1);
                status = reader.GetString(2);
            }
            // Checking the status before reading lines means a refused cancel performs no stock
            // writes.
            if (status != StringTable.GetString1173())
                return Fail(StringTable.GetString1190());

            var items = new List<(long VariantId, int Quantity)>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1191();
                cmd.Parameters.AddWithValue(StringTable.GetString128(), orderId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) items.Add((reader.GetInt64(0), reader.GetInt32(1)));
            }
            // Each line adds its quantity back to the order's branch. The branch comes from the
            // order row, not from the caller.
            foreach (var item in items)
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = StringTable.GetString1192();
                    cmd.Parameters.AddWithValue(StringTable.GetString160(), branchId);
                    cmd.Parameters.AddWithValue(StringTable.GetString828(), item.VariantId);
                    cmd.Parameters.AddWithValue(StringTable.GetString1161(), item.Quantity);
                    cmd.ExecuteNonQuery();
                }
                // The positive quantity mirrors the negative movement CreateOrder logged, with the
                // same order id as reference.
                RecordMovement(connection, transaction, branchId, item.VariantId, item.Quantity, StringTable.GetString258(), orderId, StringTable.GetString1193() + orderNo);
            }

            // The status update runs after all stock is returned. A failure in any earlier step
            // leaves the order pending, because the transaction is never committed.
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = StringTable.GetString1194();
                cmd.Parameters.AddWithValue(StringTable.GetString128(), orderId);
                cmd.ExecuteNonQuery();
            }
            RecordAudit(connection, transaction, userId, StringTable.GetString1195(), orderId, new { OrderNo = orderNo });
            transaction.Commit();
            return Ok(new { OrderNo = orderNo });
        }
        catch (Exception ex)
        {
            return Fail(StringTable.GetString1196() + ex.Message);
        }
    }

    /// <summary>
    /// Writes one stock movement row in the caller's transaction. Positive values add stock and
    /// negative values remove it, and the row commits or rolls back together with the stock change
    /// it records.
    /// </summary>
    private static void RecordMovement(NpgsqlConnection connection, NpgsqlTransaction transaction, long branchId, long variantId, int quantityChange, string movementType, long referenceId, string note)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = StringTable.GetString1197();
        cmd.Parameters.AddWithValue(StringTable.GetString160(), branchId);
        cmd.Parameters.AddWithValue(StringTable.GetString828(), variantId);
        cmd.Parameters.AddWithValue(StringTable.GetString758(), quantityChange);
        cmd.Parameters.AddWithValue(StringTable.GetString369(), movementType);
        cmd.Parameters.AddWithValue(StringTable.GetString1163(), referenceId);
        cmd.Parameters.AddWithValue(StringTable.GetString744(), note);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one audit row in the caller's transaction, so the audit exists only when the action
    /// itself commits.
    /// </summary>
    private static void RecordAudit(NpgsqlConnection connection, NpgsqlTransaction transaction, int userId, string action, long orderId, object detail)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = StringTable.GetString1198();
        cmd.Parameters.AddWithValue(StringTable.GetString135(), userId);
        cmd.Parameters.AddWithValue(StringTable.GetString179(), action);
        cmd.Parameters.AddWithValue(StringTable.GetString128(), orderId);
        // Serialized with default options, so property names keep their declared casing, such as
        // OrderNo. This differs from the camel-case names in Ok responses.
        cmd.Parameters.Add(StringTable.GetString976(), NpgsqlTypes.NpgsqlDbType.Jsonb).Value = JsonSerializer.Serialize(detail);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the SQL without a transaction and maps each row through map. It is used only in
    /// LoadData, before any transaction exists.
    /// </summary>
    private static List<object> ReadList(NpgsqlConnection connection, string sql, Func<NpgsqlDataReader, object> map)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var items = new List<object>();
        while (reader.Read()) items.Add(map(reader));
        return items;
    }

    /// <summary>
    /// counter is the SQL text itself, run as a scalar inside the caller's transaction. A null
    /// result yields 0.
    /// </summary>
    private static long NextSequence(NpgsqlConnection connection, NpgsqlTransaction transaction, string counter)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = counter;
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }


    /// <summary>
    /// Reads a property by name through reflection, which is how LoadData reaches fields of its
    /// anonymous rows. A missing property or a null value throws InvalidOperationException.
    /// </summary>
    private static object Prop(object item, string name)
    {
        return item.GetType().GetProperty(name)?.GetValue(item) ?? throw new InvalidOperationException();
    }

    /// <summary>
    /// Trims and lowercases the input, then returns one of four recognized values. Anything else,
    /// including null, becomes the default value from GetString1199.
    /// </summary>
    private static string NormalizeChannel(string? value)
    {
        var normalized = (value ?? StringTable.GetString116()).Trim().ToLowerInvariant();
        if (normalized == StringTable.GetString492())
            return StringTable.GetString492();
        if (normalized == StringTable.GetString493())
            return StringTable.GetString493();
        if (normalized == StringTable.GetString494())
            return StringTable.GetString494();
        if (normalized == StringTable.GetString495())
            return StringTable.GetString495();
        return StringTable.GetString1199();
    }

    /// <summary>
    /// Blank or null text is stored as DBNull, and anything else is trimmed. Optional text columns
    /// therefore never hold whitespace-only values.
    /// </summary>
    private static void AddOptionalText(NpgsqlCommand cmd, string name, string? value) =>
        cmd.Parameters.Add(name, NpgsqlTypes.NpgsqlDbType.Text).Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// Invariant culture keeps the decimal separator as a period, whatever culture the server runs
    /// under.
    /// </summary>
    private static string FormatMoney(decimal value) => value.ToString(StringTable.GetString1092(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// With JsonOptions, the envelope is written as "success" and "data", with camel-case names
    /// inside data as well.
    /// </summary>
    private static string Ok(object data)
        => JsonSerializer.Serialize(new { Success = true, Data = data }, JsonOptions);

    /// <summary>
    /// Every public method reports failure through this shape, with "success" set to false and an
    /// "error" message, and never throws to the caller.
    /// </summary>
    private static string Fail(string message) =>
        JsonSerializer.Serialize(new { Success = false, Error = message }, JsonOptions);
}
