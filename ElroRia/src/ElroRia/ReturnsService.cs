/*
 * Serves a store returns desk through public methods that each answer with a JSON envelope, either
 * a success flag with data or a failure flag with an error message. LoadOverview reads refund
 * methods, recent sales, return history and a summary over one connection. SearchSale and LoadSale
 * both resolve a sale id and pass it to BuildSaleDetail, which works out per-line returnable
 * quantities and unit refunds. ProcessReturn validates and merges the requested lines, then,
 * inside one transaction, checks each line against sold minus already-returned quantity, inserts
 * return rows, optionally restocks, updates the sale status and writes an audit entry before
 * committing. All SQL text, parameter names, status keys and messages come from StringTable, and
 * every exception is caught at the public method and turned into a failure envelope.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using Persistence;
using Resources;

namespace ElroRia;

/// <summary>
/// Holds no state except the shared JSON options, so each public call opens, uses and disposes its
/// own connection.
/// </summary>
public sealed class ReturnsService {
    /// <summary>
    /// The camelCase policy shapes every outgoing key. Case-insensitive matching lets itemsJson
    /// bind to ReturnItem whatever the casing of its property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Runs three queries in turn on one connection. If any of them throws, the whole overview
    /// fails with a single message followed by the exception text.
    /// </summary>
    public string LoadOverview() {
        try {
            using var connection = ConnectionProvider.OpenConnection();
            // These are the same three keys that NormalizeRefundMethod accepts, each paired with a
            // display name.
            var paymentMethods = new List<object> {
                new { Key = StringTable.GetString664(), Name = StringTable.GetString1049() },
                new { Key = StringTable.GetString665(), Name = StringTable.GetString668() },
                new { Key = StringTable.GetString666(), Name = StringTable.GetString669() }
            };
            var recentSales = new List<object>();
            using(var command = connection.CreateCommand()) {
                command.CommandText = StringTable.GetString1050();
                using var reader = command.ExecuteReader();
                while(reader.Read()) {
                    // Remaining is clamped at zero. For example, a total of 100.00 with 120.00
                    // refunded yields 0, not -20.00.
                    var total = reader.GetDecimal(2);
                    var refunded = reader.GetDecimal(7);
                    recentSales.Add(new {
                        Id = reader.GetInt64(0),
                        InvoiceNo = reader.GetString(1),
                        Total = total,
                        TotalText = FormatMoney(total),
                        Status = reader.GetString(3),
                        StatusLabel = GetStatusLabel(reader.GetString(3)),
                        CreatedAt = reader.GetFieldValue<DateTimeOffset>(4),
                        Branch = reader.GetString(5),
                        Customer = reader.GetString(6),
                        Refunded = refunded,
                        RefundedText = FormatMoney(refunded),
                        Remaining = Math.Max(0m, total - refunded),
                        RemainingText = FormatMoney(Math.Max(0m, total - refunded))
                    });
                }
            }
            var history = new List<object>();
            using(var command = connection.CreateCommand()) {
                command.CommandText = StringTable.GetString1051();
                using var reader = command.ExecuteReader();
                // Each history row keeps its raw amount and also a formatted copy. Its method key
                // is turned into a display label through GetRefundMethodLabel.
                while(reader.Read()) history.Add(new {
                    ReturnNo = reader.GetString(0),
                    CreatedAt = reader.GetFieldValue<DateTimeOffset>(1),
                    SaleId = reader.GetInt64(2),
                    InvoiceNo = reader.GetString(3),
                    Customer = reader.GetString(4),
                    Quantity = reader.GetInt64(5),
                    Amount = reader.GetDecimal(6),
                    AmountText = FormatMoney(reader.GetDecimal(6)),
                    RefundMethod = GetRefundMethodLabel(reader.GetString(7)),
                    Restocked = reader.GetBoolean(8),
                    Reason = reader.GetString(9)
                });
            }
            object summary;
            using(var command = connection.CreateCommand()) {
                command.CommandText = StringTable.GetString1052();
                using var reader=command.ExecuteReader();

                // The summary query is read as a single row whose five columns map, in order, to
                // the today and month fields below.
                reader.Read();
                summary=new {TodayCount=reader.GetInt64(0),TodayAmount=reader.GetDecimal(1),TodayAmountText=FormatMoney(reader.GetDecimal(1)),MonthCount=reader.GetInt64(2),MonthAmount=reader.GetDecimal(3),MonthAmountText=FormatMoney(reader.GetDecimal(3)),MonthPieces=reader.GetInt64(4)};
            }
            return Ok(new { PaymentMethods=paymentMethods, RecentSales=recentSales, History=history, Summary=summary });
        } catch(Exception ex) {
            return Fail(StringTable.GetString1053()+ex.Message);
        }
    }
    /// <summary>
    /// A null query becomes the table fallback before trimming. A query that is blank after
    /// trimming fails without touching the database.
    /// </summary>
    public string SearchSale(string query) {
        query=(query??StringTable.GetString116()).Trim();
        if(query.Length==0) return Fail(StringTable.GetString1054());
        try {
            using var connection = ConnectionProvider.OpenConnection();
            long saleId;
            using(var command=connection.CreateCommand()) {
                command.CommandText= StringTable.GetString1055(); command.Parameters.AddWithValue(StringTable.GetString1056(), query);
                // A null scalar means no sale matched and is reported as a failure. Otherwise the
                // value is converted to long, and the same open connection is handed to
                // BuildSaleDetail.
                object? result = command.ExecuteScalar();
                if(result==null) return Fail(StringTable.GetString1057());
                saleId= Convert.ToInt64(result);
            }
            return BuildSaleDetail(connection, saleId);
        } catch (Exception ex) {
            return Fail(StringTable.GetString1058() + ex.Message);
        }
    }
    /// <summary>
    /// The int id is widened to long for BuildSaleDetail, which shares its lookup and error shapes
    /// with SearchSale.
    /// </summary>
    public string LoadSale(int saleId) {
        try {
            using var connection = ConnectionProvider.OpenConnection();
            return BuildSaleDetail(connection, saleId);
        } catch (Exception ex) {
            return Fail(StringTable.GetString1059() + ex.Message);
        }
    }
    /// <summary>
    /// Validation happens before any database work: saleId must be positive, the trimmed reason
    /// must have at least three characters, and the normalized refund method must have non-zero
    /// length.
    /// </summary>
    public string ProcessReturn(int saleId, string itemsJson, string reason, string refundMethod, bool restock) {
        reason = (reason ?? StringTable.GetString116()).Trim();
        refundMethod = NormalizeRefundMethod(refundMethod);
        if (saleId <= 0) return Fail(StringTable.GetString1060());
        if (reason.Length < 3) return Fail(StringTable.GetString1061());
        if (refundMethod.Length == 0) return Fail(StringTable.GetString1062());
        List<ReturnItem>? items;
        try {
            // Malformed JSON fails here. A JSON null deserializes to a null list, which the next
            // step treats as no items.
            items = JsonSerializer.Deserialize<List<ReturnItem>>(itemsJson, JsonOptions);
        } catch {
            return Fail(StringTable.GetString1063());
        }
        // Drops entries with a non-positive id or quantity and sums duplicates per sale line. For
        // example, [{5,2},{5,1},{7,0}] becomes [{5,3}], so the limit check below sees the combined
        // quantity once instead of letting each duplicate pass on its own.
        var merged = (items ?? new()).Where(item => item.SaleItemId>0 && item.Quantity>0)
            .GroupBy(item => item.SaleItemId)
            .Select(group => new ReturnItem { SaleItemId=group.Key, Quantity=group.Sum(item=>item.Quantity) })
            .ToList();
        // When nothing survives the merge, the call fails before a connection is opened.
        if(merged.Count==0) return Fail(StringTable.GetString1064());
        try {
            using var connection = ConnectionProvider.OpenConnection();
            // Every command below must set Transaction to this object. Any early return disposes
            // it uncommitted, so rows already inserted for earlier lines are rolled back.
            using var transaction = connection.BeginTransaction();
            long branchId;
            string invoiceNo, returnNo;
            using(var command=connection.CreateCommand()) {
                command.Transaction=transaction; command.CommandText=StringTable.GetString1065(); command.Parameters.AddWithValue(StringTable.GetString128(), saleId);
                using var reader=command.ExecuteReader();

                // The sale must exist and have one of the two statuses that BuildSaleDetail also
                // reports as CanReturn.
                if(!reader.Read()) return Fail(StringTable.GetString1066());

                branchId=reader.GetInt64(0); invoiceNo=reader.GetString(1);
                string status=reader.GetString(2);
                bool returnable=status==StringTable.GetString476()||status==StringTable.GetString682();
                if(!returnable) return Fail(StringTable.GetString1067());
            }
            using(var command=connection.CreateCommand()) {
                command.Transaction=transaction; command.CommandText=StringTable.GetString1068();

                // One return number is generated per call and stored on every row this return
                // inserts. A null result throws, and the outer catch reports it.
                returnNo=(string?)command.ExecuteScalar() ?? throw new InvalidOperationException();
            }
            decimal refundTotal=0m;
            long firstReturnId=0; int pieces=0;
            foreach(var item in merged) {
                long variantId; int soldQuantity;

                decimal unitPrice; decimal discount; string productName;
                using(var command=connection.CreateCommand()) {
                    // The query is bound to both the line id and the sale id, so a line that
                    // belongs to another sale reads no row and fails.
                    command.Transaction=transaction; command.CommandText=StringTable.GetString1069(); command.Parameters.AddWithValue(StringTable.GetString1013(), item.SaleItemId); command.Parameters.AddWithValue(StringTable.GetString472(), saleId);
                    using var reader = command.ExecuteReader();
                    if (!reader.Read()) return Fail(StringTable.GetString1070());

                    variantId=reader.GetInt64(0); soldQuantity = reader.GetInt32(1); unitPrice=reader.GetDecimal(2); discount=reader.GetDecimal(3);
                    productName=reader.GetString(4);
                }

                int returnedQuantity;
                using(var command=connection.CreateCommand()) {
                    command.Transaction=transaction; command.CommandText=StringTable.GetString1071(); command.Parameters.AddWithValue(StringTable.GetString1013(), item.SaleItemId);
                    // A null scalar counts as nothing returned so far.
                    returnedQuantity=(int)(command.ExecuteScalar() ?? 0);
                }
                // Only sold minus already returned may come back. For example, with 5 sold and 2
                // returned, up to 3 pass, and asking for 4 fails with the product name and rolls
                // back the whole return. Because a positive quantity is always rejected when
                // nothing was sold, the division below never sees a zero soldQuantity once this
                // check passes.
                if(item.Quantity > (soldQuantity-returnedQuantity)) return Fail(StringTable.GetString1072()+productName+StringTable.GetString1073());
                // Spreads the line discount evenly over the units sold, then rounds the total for
                // the requested quantity. For example, with a unit price of 10.00, 3 sold and a
                // 1.00 discount, the per-unit value is (30-1)/3 = 9.6667, and 2 units give
                // 19.3333, rounded to 19.33. BuildSaleDetail rounds per unit first, giving 9.67 ×
                // 2 = 19.34.
                decimal refund=decimal.Round((unitPrice*soldQuantity-discount)/soldQuantity*item.Quantity,2,MidpointRounding.AwayFromZero);
                long returnId;
                using(var command=connection.CreateCommand()) {
                    command.Transaction=transaction; command.CommandText=StringTable.GetString1074(); command.Parameters.AddWithValue(StringTable.GetString472(), saleId);
                    command.Parameters.AddWithValue(StringTable.GetString1013(), item.SaleItemId); command.Parameters.AddWithValue(StringTable.GetString761(), reason);
                    command.Parameters.AddWithValue(StringTable.GetString1075(), refundMethod);
                    command.Parameters.AddWithValue(StringTable.GetString1076(), refund); command.Parameters.AddWithValue(StringTable.GetString829(), item.Quantity);
                    command.Parameters.AddWithValue(StringTable.GetString1077(), restock);
                    command.Parameters.AddWithValue(StringTable.GetString1078(), returnNo);
                    // The insert returns the new return row id, which is needed for the audit
                    // entity and for the stock movement reference.
                    returnId=(long)(command.ExecuteScalar()??throw new InvalidOperationException(StringTable.GetString1079()));
                }
                // The first inserted row id stands for the whole return in the audit entry.
                if(firstReturnId==0) firstReturnId=returnId;
                // Restocking adds the quantity to the sale's branch stock for the variant and then
                // records a movement that carries the return id and a reference text ending in the
                // invoice number.
                if (restock) {
                    using(var command=connection.CreateCommand()) {
                        command.Transaction=transaction; command.CommandText=StringTable.GetString1080(); command.Parameters.AddWithValue(StringTable.GetString160(),branchId);
                        command.Parameters.AddWithValue(StringTable.GetString828(), variantId); command.Parameters.AddWithValue(StringTable.GetString829(), item.Quantity);
                        command.ExecuteNonQuery();
                    }
                    using var movement=connection.CreateCommand();
                    movement.Transaction=transaction; movement.CommandText=StringTable.GetString1081(); movement.Parameters.AddWithValue(StringTable.GetString160(),branchId);
                    movement.Parameters.AddWithValue(StringTable.GetString828(), variantId); movement.Parameters.AddWithValue(StringTable.GetString829(), item.Quantity);
                    movement.Parameters.AddWithValue(StringTable.GetString258(), returnId); movement.Parameters.AddWithValue(StringTable.GetString744(), StringTable.GetString1082()+invoiceNo);
                    movement.ExecuteNonQuery();
                }
                // Totals grow only after a line has been fully written, so the response and the
                // audit entry reflect exactly the rows inserted.
                refundTotal+=refund; pieces+=item.Quantity;
            }
            string saleStatus;
            using(var command=connection.CreateCommand()) {
                command.Transaction=transaction; command.CommandText=StringTable.GetString1083(); command.Parameters.AddWithValue(StringTable.GetString472(), saleId);
                // The database derives the sale's new status inside the transaction, so it sees
                // this call's inserts. A null result falls back to one of the two returnable
                // status keys.
                saleStatus=(string?)command.ExecuteScalar() ?? StringTable.GetString682();
            }
            using(var command=connection.CreateCommand()) {
                command.Transaction=transaction; command.CommandText=StringTable.GetString1084(); command.Parameters.AddWithValue(StringTable.GetString479(), saleStatus);
                command.Parameters.AddWithValue(StringTable.GetString472(), saleId); command.ExecuteNonQuery();
            }
            // The audit entry is written inside the same transaction, so it is committed or
            // discarded together with the return rows.
            WriteAudit(connection,transaction,StringTable.GetString1085(),firstReturnId,new {ReturnNo=returnNo,SaleId=saleId,Pieces=pieces,RefundAmount=refundTotal,Restocked=restock});
            transaction.Commit();
            // The response is built only after a successful commit.
            return Ok(new {ReturnNo=returnNo,RefundAmount=refundTotal,RefundAmountText=FormatMoney(refundTotal),Pieces=pieces,SaleStatus=saleStatus,SaleStatusLabel=GetStatusLabel(saleStatus)});
        } catch (Exception ex) {
            return Fail(StringTable.GetString1086() + ex.Message);
        }
    }
    /// <summary>
    /// Uses the connection it is given without disposing it, and never opens a transaction. A
    /// missing sale yields the same failure message that ProcessReturn uses.
    /// </summary>
    private static string BuildSaleDetail(NpgsqlConnection connection, long saleId) {
        object sale;
        using(var command=connection.CreateCommand()) {
            command.CommandText= StringTable.GetString1087(); command.Parameters.AddWithValue(StringTable.GetString128(), saleId);
            using var reader=command.ExecuteReader();

            if(!reader.Read()) return Fail(StringTable.GetString1066());

            // CanReturn uses the same two statuses that gate ProcessReturn.
            string status=reader.GetString(5);
            sale=new {Id=reader.GetInt64(0),
                InvoiceNo=reader.GetString(1),
                BranchId=reader.GetInt64(2),
                Branch=reader.GetString(3),
                Total=reader.GetDecimal(4),
                TotalText=FormatMoney(reader.GetDecimal(4)),
                Status=status,
                StatusLabel=GetStatusLabel(status),
                CanReturn=status==StringTable.GetString476()||status==StringTable.GetString682(),
                CreatedAt=reader.GetFieldValue<DateTimeOffset>(6),
                Customer=reader.GetString(7),
                CustomerPhone=reader.GetString(8),
                PaymentMethods=reader.GetString(9)};
        }
        var lines=new List<object>(); decimal availableAmount=0m; int availablePieces=0;
        using(var command=connection.CreateCommand()) {
            command.CommandText= StringTable.GetString1088(); command.Parameters.AddWithValue(StringTable.GetString472(), saleId);
            using var reader=command.ExecuteReader();

            while(reader.Read()) {
                int soldQuantity=reader.GetInt32(9); decimal unitPrice=reader.GetDecimal(10); decimal discount=reader.GetDecimal(11);
                // Available quantity is clamped at zero, so a line whose returned count exceeds
                // its sold count shows nothing left to return.
                int returnedQuantity=reader.GetInt32(12); int availableQuantity=Math.Max(0,soldQuantity-returnedQuantity);
                // The unit refund is rounded per unit. For example, a unit price of 10.00 with 3
                // sold and a 1.00 discount gives 9.67.
                decimal unitRefund=decimal.Round((unitPrice*soldQuantity-discount)/soldQuantity,2,MidpointRounding.AwayFromZero);
                // The available amount sums the rounded unit refund times the available quantity.
                // For example, 9.67 × 3 = 29.01.
                availablePieces+=availableQuantity; availableAmount+=unitRefund*availableQuantity;
                lines.Add(new { Id=reader.GetInt64(0), VariantId=reader.GetInt64(1), ProductName=reader.GetString(2), ProductSku=reader.GetString(3),
                    VariantSku=reader.GetString(4), Barcode=reader.GetString(5), Color=reader.GetString(6), ColorHex=reader.GetString(7), Size=reader.GetString(8),
                    SoldQuantity=soldQuantity, UnitPrice=unitPrice, UnitPriceText=FormatMoney(unitPrice), Discount=discount,
                    ReturnedQuantity=returnedQuantity, AvailableQuantity=availableQuantity, UnitRefund=unitRefund, UnitRefundText=FormatMoney(unitRefund),
                    RefundedAmount=reader.GetDecimal(13), RefundedAmountText=FormatMoney(reader.GetDecimal(13)) });
            }
        }
        return Ok(new { Sale=sale,
            Lines=lines, AvailablePieces=availablePieces, AvailableAmount=availableAmount, AvailableAmountText=FormatMoney(availableAmount) });
    }
    /// <summary>
    /// Runs in the caller's transaction. The details object is serialized with the shared options
    /// and sent as a jsonb parameter.
    /// </summary>
    private static void WriteAudit(NpgsqlConnection connection,NpgsqlTransaction transaction,string action,long entityId,object details) {
        using var command=connection.CreateCommand();
        command.Transaction=transaction; command.CommandText= StringTable.GetString1089(); command.Parameters.AddWithValue(StringTable.GetString179(),action);
        command.Parameters.AddWithValue(StringTable.GetString128(), entityId);
        command.Parameters.Add(StringTable.GetString976(),NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(details,JsonOptions);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Trims and lower-cases the input before comparing, so only a stored key that is itself
    /// lower-case can ever match. Any other input maps to the table fallback, which ProcessReturn
    /// then checks by length.
    /// </summary>
    private static string NormalizeRefundMethod(string method) => (method??StringTable.GetString116()).Trim().ToLowerInvariant() switch {
        var value when value==StringTable.GetString664()=>StringTable.GetString664(), var value when value==StringTable.GetString665()=>StringTable.GetString665(),
        var value when value==StringTable.GetString666()=>StringTable.GetString666(), _=>StringTable.GetString116() };
    /// <summary>
    /// Known keys get their display names. An unknown, non-blank value is shown as it is, and a
    /// blank value gets a default label.
    /// </summary>
    private static string GetRefundMethodLabel(string method) => method switch {
        var value when value==StringTable.GetString664()=>StringTable.GetString1090(), var value when value==StringTable.GetString665()=>StringTable.GetString668(),
        var value when value==StringTable.GetString666()=>StringTable.GetString669(), _=>string.IsNullOrWhiteSpace(method)?StringTable.GetString670():method };
    /// <summary>
    /// Four known status keys map to labels, and any other status passes through unchanged.
    /// </summary>
    private static string GetStatusLabel(string status) => status switch {
        var value when value==StringTable.GetString476()=>StringTable.GetString683(), var value when value==StringTable.GetString682()=>StringTable.GetString684(),
        var value when value==StringTable.GetString766()=>StringTable.GetString1091(), var value when value==StringTable.GetString767()=>StringTable.GetString769(), _=>status };
    /// <summary>
    /// The invariant culture keeps the formatted text the same whatever the server's locale.
    /// </summary>
    private static string FormatMoney(decimal amount) => amount.ToString(StringTable.GetString1092(), CultureInfo.InvariantCulture);
    /// <summary>
    /// Ok and Fail share one envelope shape, so with camelCase the client receives success with
    /// either data or error.
    /// </summary>
    private static string Ok(object data) => JsonSerializer.Serialize(new {
        Success=true,Data=data},JsonOptions);
    /// <summary>
    /// The shape of each element of itemsJson. Entries are merged per SaleItemId before use.
    /// </summary>
    private sealed class ReturnItem { public long SaleItemId { get; set; } public int Quantity { get; set; } }
    private static string Fail(string error) => JsonSerializer.Serialize(new { Success=false, Error=error }, JsonOptions);
}
