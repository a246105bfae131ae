/*
 * Serves a shop's point-of-sale screen by turning PostgreSQL rows into JSON envelopes that carry
 * either a success flag with data or an error message. LoadData reads the reference lists and the
 * priced stock list for one branch on a single connection. Checkout validates the cart and the
 * parties in it, prices each line from the database, spreads any manual discount over the lines,
 * works out tax, payment and change, and then writes the sale rows. Checkout does all of this
 * inside one transaction that commits only at the very end, so any early return or exception
 * leaves none of its writes in place. Both public methods catch every exception and report it
 * through Fail, so callers always receive a JSON string rather than a thrown error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Persistence;
using Resources;

namespace ElroRia;

public sealed class PointOfSaleService
{
    /// <summary>
    /// Output uses camelCase property names, and input matching ignores case, so the cart items may
    /// arrive as "variantId" or "VariantId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(){PropertyNamingPolicy = JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive = true};

    /// <summary>
    /// Shape of one cart item as the client sends it; entries may repeat a variant or carry a zero
    /// or negative quantity, and Checkout filters and merges them.
    /// </summary>
    private sealed class CartLine
    {
        public long VariantId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// TotalDiscount starts equal to the catalog discount, and the manual-discount pass replaces it
    /// by using a with-expression that adds this line's share.
    /// </summary>
    private sealed record PricedLine(long VariantId, int Quantity, decimal UnitPrice, decimal Gross, decimal CatalogDiscount, string Name){ public decimal TotalDiscount { get; init; } = CatalogDiscount; }

    /// <summary>
    /// Returns every list the POS screen needs in a single JSON envelope. When branchId is zero or
    /// negative, it uses the first branch returned by the query. Fails only when there are no
    /// branches at all or when a query throws.
    /// </summary>
    public string LoadData(int branchId)
    {
        try
        {
            using var connection = ConnectionProvider.OpenConnection();
            var branches = ReadList(connection, StringTable.GetString966(), row => new {Id = row.GetInt64(0),Name=row.GetString(1),IsMain=row.GetBoolean(2)});
            if(branches.Count==0)return Fail(StringTable.GetString923());
            // The branch rows are anonymous objects, so the id is read back by reflection through
            // GetPropertyValue, using a property name from the string table.
            var selectedBranchId=branchId>0?branchId:Convert.ToInt32(GetPropertyValue(branches[0],StringTable.GetString1093()));
            var users = new List<object>();
            using (var command = connection.CreateCommand()){
                command.CommandText = StringTable.GetString1094();
                // The users query is bound to the resolved branch id rather than the raw argument.
                command.Parameters.AddWithValue(StringTable.GetString160(), selectedBranchId);
                using var reader = command.ExecuteReader();
                while (reader.Read()) users.Add(new
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Role = reader.GetString(2),
                    BranchId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3)
                });
            }
            var customers=ReadList(connection, StringTable.GetString1095(), row => new {Id=row.GetInt64(0),Name=row.GetString(1),Phone=row.GetString(2),Points=row.GetInt32(3),IsVip=row.GetBoolean(4),Address=row.GetString(5),NearestLandmark=row.GetString(6)});
            var categories=ReadList(connection, StringTable.GetString1096(), row => new {Id=row.GetInt64(0),Name=row.GetString(1),Icon=row.GetString(2)});
            var paymentMethods=ReadList(connection, StringTable.GetString1097(), row => new {Key=row.GetString(0),Name=row.GetString(1)});
            object store;
            using (var command = connection.CreateCommand()){
                command.CommandText = StringTable.GetString1098();
                using var reader = command.ExecuteReader();
                reader.Read();
                // The settings query is expected to return a single row. Its boolean in column 6
                // becomes a copy count of 2 or 1.
                store = new{Name=reader.GetString(0),TaxRate=reader.GetDecimal(1),TaxEnabled=reader.GetBoolean(2),PricesIncludeTax=reader.GetBoolean(3),AutoPrint=reader.GetBoolean(4),InvoicePrinter=reader.GetString(5),PrintCopies=reader.GetBoolean(6)?2:1,OnlineOrdersRequireCustomer=reader.GetBoolean(7)};
            }
            var products=new List<object>();
            using (var command = connection.CreateCommand()){
                command.CommandText = StringTable.GetString1099();
                command.Parameters.AddWithValue(StringTable.GetString160(), selectedBranchId);
                using var reader = command.ExecuteReader();
                // Computes the effective price once here so the client does not have to. For
                // example, a price of 19.99 with a 15 percent discount gives 19.99 × 0.85 =
                // 16.9915, which rounds away from zero to 16.99. Both values are also sent as
                // invariant-culture text through FormatMoney.
                while (reader.Read()){decimal price=reader.GetDecimal(5),discountPercent=reader.GetDecimal(6),effectivePrice=decimal.Round(price*(1m-discountPercent/100m),2,MidpointRounding.AwayFromZero);products.Add(new{VariantId=reader.GetInt64(0),ProductId=reader.GetInt64(1),Name=reader.GetString(2),CategoryId=reader.GetInt64(3),Category=reader.GetString(4),Price=price,PriceText=FormatMoney(price),DiscountPercent=discountPercent,EffectivePrice=effectivePrice,EffectivePriceText=FormatMoney(effectivePrice),Sku=reader.GetString(7),Barcode=reader.GetString(8),Color=reader.GetString(9),ColorHex=reader.GetString(10),Size=reader.GetString(11),Stock=reader.GetInt32(12),Image=reader.GetString(13)});}
            }
            return Ok(new{Branches=branches,SelectedBranchId=selectedBranchId,Users=users,Customers=customers,Categories=categories,PaymentMethods=paymentMethods,Store=store,Products=products});
        }
        catch(Exception ex){return Fail(StringTable.GetString1100()+ex.Message);}
    }
    
    /// <summary>
    /// Records one sale. Money arrives as double and is rounded to two decimal places as decimal
    /// before any comparison. Every failure returns a Fail envelope before Commit, so nothing
    /// written earlier in the transaction is kept.
    /// </summary>
    public string Checkout(int branchId,int userId,int customerId,string cartJson,double manualDiscount,string paymentMethod,double tenderedAmount,string notes)
    {
        if(branchId<=0)return Fail(StringTable.GetString994());
        if(userId<=0)return Fail(StringTable.GetString1101());
        // A manual discount of zero is allowed. An upper bound is checked later, against the
        // discounted subtotal.
        if(manualDiscount<0)return Fail(StringTable.GetString1102());
        List<CartLine>? cart;
        // Malformed JSON or a null cartJson makes the deserializer throw, and that becomes a Fail.
        // A literal JSON null yields a null list, which is treated as an empty cart.
        try{cart=JsonSerializer.Deserialize<List<CartLine>>(cartJson,JsonOptions);}catch{return Fail(StringTable.GetString1103());}
        // Drops items with a non-positive id or quantity and merges duplicates. For example,
        // [{5,2},{5,1},{7,0}] becomes [{5,3}], so stock is then checked against the combined
        // quantity.
        var lines=(cart??new()).Where(line=>line.VariantId>0&&line.Quantity>0).GroupBy(line=>line.VariantId).Select(group=>new CartLine{VariantId=group.Key,Quantity=group.Sum(line=>line.Quantity)}).ToList();
        if(lines.Count==0)return Fail(StringTable.GetString1104());
        try
        {
            using var connection = ConnectionProvider.OpenConnection();
            using var transaction = connection.BeginTransaction();
            string methodCode;
            bool autoPrint, taxEnabled, pricesIncludeTax;
            decimal taxRate;
            var sale = new List<PricedLine>();
            { using var command = connection.CreateCommand(); command.Transaction=transaction; command.CommandText=StringTable.GetString1105(); command.Parameters.AddWithValue(StringTable.GetString128(),branchId); if (!Convert.ToBoolean(command.ExecuteScalar()??false)) return Fail(StringTable.GetString1106()); }
            { using var command = connection.CreateCommand(); command.Transaction=transaction; command.CommandText=StringTable.GetString1107(); command.Parameters.AddWithValue(StringTable.GetString128(),userId); command.Parameters.AddWithValue(StringTable.GetString160(),branchId); if (!Convert.ToBoolean(command.ExecuteScalar()??false)) return Fail(StringTable.GetString1108()); }
            // The customer is optional. When customerId is zero or less, the sale is stored with a
            // null customer.
            if(customerId>0){using var command = connection.CreateCommand(); command.Transaction=transaction; command.CommandText=StringTable.GetString1109(); command.Parameters.AddWithValue(StringTable.GetString128(),customerId); if (!Convert.ToBoolean(command.ExecuteScalar()??false)) return Fail(StringTable.GetString1110());}
            // The payment-method lookup returns the stored code. A null result, meaning no
            // matching row, rejects the sale. When paymentMethod is null, a default string is
            // looked up instead.
            object? storedMethod;
            { using var command = connection.CreateCommand(); command.Transaction=transaction; command.CommandText=StringTable.GetString1111(); command.Parameters.AddWithValue(StringTable.GetString1112(),paymentMethod??StringTable.GetString116()); storedMethod=command.ExecuteScalar(); if(storedMethod is null) return Fail(StringTable.GetString1113()); methodCode=(string)storedMethod; }
            { using var command = connection.CreateCommand(); command.Transaction=transaction; command.CommandText=StringTable.GetString1114(); using var reader = command.ExecuteReader(); reader.Read(); autoPrint=reader.GetBoolean(0); taxRate=reader.GetDecimal(1); taxEnabled=reader.GetBoolean(2); pricesIncludeTax=reader.GetBoolean(3); }
            foreach(var line in lines)
            {
                using var command = connection.CreateCommand();
                command.Transaction=transaction;
                command.CommandText=StringTable.GetString1115();
                command.Parameters.AddWithValue(StringTable.GetString160(),branchId);
                command.Parameters.AddWithValue(StringTable.GetString828(),line.VariantId);
                using var reader = command.ExecuteReader();
                // A variant with no row for this branch stops the checkout.
                if(!reader.Read())return Fail(StringTable.GetString1116());
                var name = reader.GetString(0);
                decimal price = reader.GetDecimal(1), discountPercent = reader.GetDecimal(2);
                var stock = reader.GetInt32(3);
                // Stock is read inside the same transaction. The message tells the user the
                // product name and the quantity currently available.
                if(stock<line.Quantity)return Fail(StringTable.GetString1117()+name+StringTable.GetString1118()+stock+StringTable.GetString1119());
                decimal gross=price*line.Quantity;
                // The catalog discount is taken on the whole line and then rounded. For example, a
                // price of 12.50 at quantity 3 with 10 percent off gives a gross of 37.50 and a
                // discount of 3.75.
                decimal lineDiscount=decimal.Round(gross*discountPercent/100m,2,MidpointRounding.AwayFromZero);
                sale.Add(new PricedLine(line.VariantId,line.Quantity,price,gross,lineDiscount,name));
            }
            decimal subtotal = sale.Sum(line=>line.Gross), catalogDiscount = sale.Sum(line=>line.CatalogDiscount);
            // discountedSubtotal is the amount after catalog discounts. The manual discount may not
            // exceed it, so the total can never go below zero.
            decimal discountedSubtotal = subtotal-catalogDiscount;
            decimal manualAmount=decimal.Round((decimal)manualDiscount,2,MidpointRounding.AwayFromZero);
            if(manualAmount>discountedSubtotal)return Fail(StringTable.GetString1120());
            decimal remainingDiscount=manualAmount;
            for(int index=0;index<sale.Count;index++)
            {
                var line=sale[index];
                decimal lineBase=line.Gross-line.CatalogDiscount;
                // The manual discount is split in proportion to each line's discounted base, and
                // the last line takes whatever remains so the shares add up exactly. For example,
                // 10.00 over bases of 30 and 60 (discountedSubtotal = 90) gives 3.33 to the first
                // line and 6.67 to the last.
                decimal extra=discountedSubtotal==0?0:index==sale.Count-1?remainingDiscount:decimal.Round(manualAmount*lineBase/discountedSubtotal,2,MidpointRounding.AwayFromZero);
                // The clamp keeps rounded shares from taking more than is left, so
                // remainingDiscount never drops below zero.
                extra=Math.Min(extra,remainingDiscount);remainingDiscount-=extra;
                sale[index]=line with{TotalDiscount=line.CatalogDiscount+extra};
            }
            decimal discount=catalogDiscount+manualAmount,taxable=subtotal-discount;
            // Inclusive prices extract the tax from the total; otherwise tax is added on top. For
            // example, with a taxable amount of 100 at 15 percent, inclusive pricing gives 100 ×
            // 15 / 115 = 13.04, while exclusive pricing gives 15.00 and a payable of 115.00.
            decimal tax=!taxEnabled||taxRate<=0?0:pricesIncludeTax?decimal.Round(taxable*taxRate/(100m+taxRate),2,MidpointRounding.AwayFromZero):decimal.Round(taxable*taxRate/100m,2,MidpointRounding.AwayFromZero);
            decimal payable=pricesIncludeTax?taxable:taxable+tax;
            decimal received=decimal.Round((decimal)tenderedAmount,2,MidpointRounding.AwayFromZero);
            // Underpayment is always rejected. Except for the one method named by the string-table
            // entry, the amount tendered must equal the amount payable exactly.
            if(received<payable)return Fail(StringTable.GetString1121());if(paymentMethod!=StringTable.GetString665()&&received!=payable)return Fail(StringTable.GetString1122());
            // Change is non-zero only for that same method, and the previous check guarantees it
            // is never negative.
            decimal change=paymentMethod==StringTable.GetString665()?received-payable:0;
            long sequence;
            // A null scalar becomes 0. The number is then formatted with a string-table format to
            // produce the invoice number.
            using (var command = connection.CreateCommand()){command.Transaction=transaction;command.CommandText=StringTable.GetString1123();sequence=(long)(command.ExecuteScalar()??0L);}
            var invoiceNumber=sequence.ToString(StringTable.GetString260());
            long saleId;
            using(var command=connection.CreateCommand())
            {
                command.Transaction=transaction;command.CommandText=StringTable.GetString1124();
                command.Parameters.AddWithValue(StringTable.GetString256(),invoiceNumber);command.Parameters.AddWithValue(StringTable.GetString160(),branchId);
                // The customer parameter is typed explicitly so that DBNull can be bound when
                // there is no customer.
                command.Parameters.Add(StringTable.GetString1125(),NpgsqlDbType.Bigint).Value=customerId>0?customerId:DBNull.Value;
                // The payable amount is bound under two different parameter names, here and again
                // in the next lines.
                command.Parameters.AddWithValue(StringTable.GetString135(),userId);command.Parameters.AddWithValue(StringTable.GetString1126(),payable);
                command.Parameters.AddWithValue(StringTable.GetString1127(),subtotal);command.Parameters.AddWithValue(StringTable.GetString871(),discount);
                command.Parameters.AddWithValue(StringTable.GetString870(),tax);command.Parameters.AddWithValue(StringTable.GetString687(),payable);
                command.Parameters.AddWithValue(StringTable.GetString758(),change);AddOptionalText(command,StringTable.GetString744(),notes);
                // The insert must return the new sale id. A null result throws, which the outer
                // catch turns into a Fail.
                saleId=(long)(command.ExecuteScalar()??throw new InvalidOperationException(StringTable.GetString1128()));
            }
            foreach(var line in sale)
            {
                using(var command=connection.CreateCommand())
                {
                    command.Transaction=transaction;command.CommandText=StringTable.GetString1129();command.Parameters.AddWithValue(StringTable.GetString472(),saleId);
                    command.Parameters.AddWithValue(StringTable.GetString828(),line.VariantId);command.Parameters.AddWithValue(StringTable.GetString829(),line.Quantity);
                    // TotalDiscount stores the catalog discount plus this line's share of the
                    // manual discount.
                    command.Parameters.AddWithValue(StringTable.GetString451(),line.UnitPrice);command.Parameters.AddWithValue(StringTable.GetString871(),line.TotalDiscount);
                    command.ExecuteNonQuery();
                }
                using(var command=connection.CreateCommand())
                {
                    command.Transaction=transaction;
                    command.CommandText=StringTable.GetString1130();
                    command.Parameters.AddWithValue(StringTable.GetString829(),line.Quantity);command.Parameters.AddWithValue(StringTable.GetString160(),branchId);command.Parameters.AddWithValue(StringTable.GetString828(),line.VariantId);
                    // If the stock update affects no row, the sale stops before Commit, so the
                    // sale and the earlier lines are not kept.
                    if(command.ExecuteNonQuery()==0)return Fail(StringTable.GetString1131()+line.Name+StringTable.GetString1132());
                }
                using(var command=connection.CreateCommand())
                {
                    command.Transaction=transaction;command.CommandText=StringTable.GetString1133();command.Parameters.AddWithValue(StringTable.GetString160(),branchId);command.Parameters.AddWithValue(StringTable.GetString828(),line.VariantId);
                    // The stock movement is recorded as a negative quantity. It is linked to the
                    // sale and labelled with the invoice number.
                    command.Parameters.AddWithValue(StringTable.GetString758(),-line.Quantity);command.Parameters.AddWithValue(StringTable.GetString472(),saleId);command.Parameters.AddWithValue(StringTable.GetString744(),StringTable.GetString1134()+invoiceNumber);
                    command.ExecuteNonQuery();
                }
            }
            using(var command=connection.CreateCommand())
            {
                command.Transaction=transaction;command.CommandText=StringTable.GetString1135();command.Parameters.AddWithValue(StringTable.GetString472(),saleId);
                // The payment row stores the method string as the caller sent it, or the default
                // string when it was null, together with the payable amount.
                command.Parameters.AddWithValue(StringTable.GetString1075(),paymentMethod??StringTable.GetString116());command.Parameters.AddWithValue(StringTable.GetString1076(),payable);command.ExecuteNonQuery();
            }
            // The event is written on the same transaction, so it is kept only if the sale itself
            // commits.
            RecordSaleEvent(connection, transaction, saleId, new { InvoiceNo = invoiceNumber, Total = payable, Payment = paymentMethod });
            transaction.Commit();
            // Returns the method code read from the database, along with the totals as both
            // numbers and formatted text.
            return Ok(new{SaleId=saleId,InvoiceNo=invoiceNumber,Subtotal=subtotal,SubtotalText=FormatMoney(subtotal),Discount=discount,DiscountText=FormatMoney(discount),Tax=tax,TaxText=FormatMoney(tax),Total=payable,TotalText=FormatMoney(payable),Tendered=received,Change=change,ChangeText=FormatMoney(change),PaymentMethod=methodCode,AutoPrint=autoPrint});
        }
        catch(Exception ex){return Fail(StringTable.GetString1136()+ex.Message);}
    }
    
    /// <summary>
    /// Runs a parameterless query without a transaction and maps each row through the supplied
    /// delegate. An empty result gives an empty list.
    /// </summary>
    private static List<object> ReadList(NpgsqlConnection connection,string sql,Func<NpgsqlDataReader,object> map){using var command=connection.CreateCommand();command.CommandText=sql;using var reader=command.ExecuteReader();var rows=new List<object>();while(reader.Read())rows.Add(map(reader));return rows;}
    /// <summary>
    /// Returns null when the object has no property with that name.
    /// </summary>
    private static object? GetPropertyValue(object source,string propertyName)=>source.GetType().GetProperty(propertyName)?.GetValue(source);
    /// <summary>
    /// Serializes the payload with the shared camelCase options and binds it as jsonb.
    /// </summary>
    private static void RecordSaleEvent(NpgsqlConnection connection,NpgsqlTransaction transaction,long saleId,object payload){using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=StringTable.GetString1137();command.Parameters.AddWithValue(StringTable.GetString128(),saleId);command.Parameters.Add(StringTable.GetString976(),NpgsqlDbType.Jsonb).Value=JsonSerializer.Serialize(payload,JsonOptions);command.ExecuteNonQuery();}
    /// <summary>
    /// Blank or whitespace-only text is stored as NULL; any other text is trimmed before it is
    /// bound.
    /// </summary>
    private static void AddOptionalText(NpgsqlCommand command,string parameterName,string?value){command.Parameters.Add(parameterName,NpgsqlDbType.Text).Value=string.IsNullOrWhiteSpace(value)?DBNull.Value:value.Trim();}
    /// <summary>
    /// Uses the invariant culture so the decimal separator does not depend on the server's locale.
    /// </summary>
    private static string FormatMoney(decimal amount)=>amount.ToString(StringTable.GetString1092(),CultureInfo.InvariantCulture);
    private static string Ok(object data) => JsonSerializer.Serialize(new { Success = true, Data = data }, JsonOptions);
    /// <summary>
    /// Error envelope, the counterpart of Ok, with Success false and the message in Error.
    /// </summary>
    private static string Fail(string message)=>JsonSerializer.Serialize(new{Success=false,Error=message},JsonOptions);
}
