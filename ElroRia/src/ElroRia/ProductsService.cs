/*
 * Exposes the catalogue back office as public methods that each open their own Npgsql connection,
 * run SQL texts taken from StringTable, and return a JSON string envelope built by Json or Error.
 * Read methods map reader rows into anonymous objects through inline loops or the Reference
 * helper, and LoadProducts also sorts each product into stock buckets with StockState to build
 * summary counts. Most writes first validate their input and may run a duplicate check. They then
 * run their statements plus a SetAudit row inside one transaction that is committed only as the
 * last step, so an early return or an exception leaves nothing written. ExportProducts does not
 * query the database itself: it parses the JSON that LoadProducts returns and writes it to a CSV
 * file.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;
using Persistence;
using Resources;

namespace ElroRia;

/// <summary>
/// Holds no state beyond the static JsonOptions; every call opens and disposes its own connection,
/// so nothing carries over between calls.
/// </summary>
public sealed class ProductsService
{
	/// <summary>
	/// Shared by Json and Error so every response uses camelCase property names; anonymous members
	/// already written in camelCase, such as stockKey, pass through unchanged.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase
	};

	public string PickProductImage()
	{
		// Wraps whatever FilePicker.PickFile returns in a success envelope under path; unlike the
		// other public methods there is no catch here, so an exception reaches the caller.
		return Json(new { path = FilePicker.PickFile() });
	}

	public string LoadProducts()
	{
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			// The reference lists are read first, each with its own command and reader that is
			// disposed before the next one starts, because an Npgsql connection holds only one
			// open reader at a time; the product reader below then opens on the same connection.
			var categories = Reference(connection, StringTable.GetString771(), reader => new
			{
				id = reader.GetInt64(0),
				name = reader.GetString(1),
				icon = reader.GetString(2)
			});
			var brands = Reference(connection, StringTable.GetString772(), reader => new
			{
				id = reader.GetInt64(0),
				name = reader.GetString(1)
			});

			using var command = connection.CreateCommand();
			command.CommandText = StringTable.GetString773();
			using var reader = command.ExecuteReader();
			var rows = new List<object>();
			// Four counters for the summary; every product row increments exactly one of them.
			var available = 0;
			var low = 0;
			var outOfStock = 0;
			var inactive = 0;
			while (reader.Read())
			{
			    // Quantity is read as a 64-bit value and reorder level as a 32-bit value; both
			    // feed StockState, StockLabel and StockVariant, so all three always agree on the
			    // bucket.
			    var quantity = reader.GetInt64(16);
			    var reorderLevel = reader.GetInt32(14);
			    var status = reader.GetString(7);
			    var stockState = StockState(quantity, reorderLevel);
			    // Any status other than GetString166 counts as inactive whatever the stock, and
			    // only products with that status are split by stock state. Example: status
			    // GetString166, quantity 3 and reorder level 5 gives GetString775, so low is
			    // incremented.
			    if (status != StringTable.GetString166()) inactive++;
			    else if (stockState == StringTable.GetString774()) outOfStock++;
			    else if (stockState == StringTable.GetString775()) low++;
			    else available++;
			    // Column positions must match the select text of GetString773. The sell price in
			    // column 10 is emitted twice: raw as sellPrice and formatted by Money as price.
			    rows.Add(new
				{
					id = reader.GetInt64(0),
					sku = reader.GetString(1),
					name = reader.GetString(2),
					categoryId = reader.GetInt64(3),
					category = reader.GetString(4),
					brandId = reader.GetInt64(5),
					brand = reader.GetString(6),
					status = status,
					statusLabel = StatusLabel(status),
					description = reader.GetString(8),
					costPrice = reader.GetDecimal(9),
					sellPrice = reader.GetDecimal(10),
					price = Money(reader.GetDecimal(10)),
					discountPercent = reader.GetDecimal(12),
					barcode = reader.GetString(13),
					reorderLevel = reorderLevel,
					shelfLocation = reader.GetString(15),
					stock = quantity,
					stockKey = stockState,
					stockLabel = StockLabel(quantity, reorderLevel),
					stockVariant = StockVariant(quantity, reorderLevel),
					variantCount = reader.GetInt64(17),
					image = reader.GetString(18),
					colors = reader.GetFieldValue<string[]>(19),
					sizes = reader.GetFieldValue<string[]>(20),
					createdAt = reader.GetFieldValue<DateTimeOffset>(21),
					updatedAt = reader.GetFieldValue<DateTimeOffset>(22)
				});
			}
			// summary.total equals the number of products and the four buckets add up to it; @out
			// escapes the C# keyword, so the JSON name is out.
			return Json(new
			{
				products = rows,
				categories = categories,
				brands = brands,
				summary = new
				{
					total = rows.Count,
					available = available,
					low = low,
					@out = outOfStock,
					inactive = inactive
				}
			});
		}
		catch (Exception ex)
		{
			// Any failure, including a column type that does not match its reader call, becomes an
			// error envelope with GetString776 prefixed to the exception message.
			return Error(StringTable.GetString776() + ex.Message);
		}
	}

	public string LoadProductDetails(int productId)
	{
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var command = connection.CreateCommand();
			// Returns every row the GetString777 text yields for the product id bound as
			// GetString778; an unknown id gives an empty variants list rather than an error.
			command.CommandText = StringTable.GetString777();
			command.Parameters.AddWithValue(StringTable.GetString778(), productId);
			using var reader = command.ExecuteReader();
			var variants = new List<object>();
			while (reader.Read())
			{
				variants.Add(new
				{
				    id = reader.GetInt64(0),
				    sku = reader.GetString(1),
				    barcode = reader.GetString(2),
				    color = reader.GetString(3),
				    colorHex = reader.GetString(4),
				    size = reader.GetString(5),
					isActive = reader.GetBoolean(6),
					quantity = reader.GetInt64(7),
					colorId = reader.GetInt64(8),
					sizeId = reader.GetInt64(9)
				});
			}
			return Json(new { variants = variants });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString779() + ex.Message);
		}
	}

	public string LoadEditorOptions()
	{
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			// Each list comes from its own Reference call, so the readers never overlap on the
			// shared connection.
			var colors = Reference(connection, StringTable.GetString780(), reader => new { id = reader.GetInt64(0), name = reader.GetString(1), hex = reader.GetString(2) });
			var sizes = Reference(connection, StringTable.GetString781(), reader => new { id = reader.GetInt64(0), label = reader.GetString(1), group = reader.GetString(2) });
			var branches = Reference(connection, StringTable.GetString140(), reader => new { id = reader.GetInt64(0), name = reader.GetString(1), isMain = reader.GetBoolean(2) });
			return Json(new { colors = colors, sizes = sizes, branches = branches });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString782() + ex.Message);
		}
	}

	public string LoadColorsAndSizes()
	{
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			// Same colour and size lists as LoadEditorOptions, but from different SQL that also
			// returns each entry's active flag and its product and variant usage counts.
			var colors = Reference(connection, StringTable.GetString783(), reader => new
			{
				id = reader.GetInt64(0),
				name = reader.GetString(1),
				hex = reader.GetString(2),
				isActive = reader.GetBoolean(3),
				productCount = reader.GetInt64(4),
				variantCount = reader.GetInt64(5)
			});
			var sizes = Reference(connection, StringTable.GetString784(), reader => new
			{
				id = reader.GetInt64(0),
				label = reader.GetString(1),
				group = reader.GetString(2),
				sortOrder = reader.GetInt32(3),
				isActive = reader.GetBoolean(4),
				productCount = reader.GetInt64(5),
				variantCount = reader.GetInt64(6)
			});
			return Json(new { colors = colors, sizes = sizes });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString785() + ex.Message);
		}
	}

	public string SaveColor(int colorId, string name, string hex, bool isActive)
	{
		// A null name or hex falls back to GetString116 before trimming; hex is upper-cased, so
		// the regex check and the stored value see a single case.
		name = (name ?? StringTable.GetString116()).Trim();
		hex = (hex ?? StringTable.GetString116()).Trim().ToUpperInvariant();
		// Validation runs before any connection is opened, so rejected input never reaches the
		// database.
		if (name.Length < 2) return Error(StringTable.GetString786());
		if (!Regex.IsMatch(hex, StringTable.GetString787())) return Error(StringTable.GetString788());
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var transaction = connection.BeginTransaction();
			using var command = connection.CreateCommand();
			command.Transaction = transaction;
			// A colorId of zero selects GetString790 and binds no id; any other id selects
			// GetString789 and binds it as GetString128. The same zero test picks the audit action
			// below.
			command.CommandText = colorId == 0
				? StringTable.GetString790()
				: StringTable.GetString789();
			if (colorId != 0) command.Parameters.AddWithValue(StringTable.GetString128(), colorId);
			command.Parameters.AddWithValue(StringTable.GetString150(), name);
			command.Parameters.AddWithValue(StringTable.GetString791(), hex);
			command.Parameters.AddWithValue(StringTable.GetString166(), isActive);
			// A null scalar means the statement returned no row, for example a nonzero colorId
			// that matches nothing; returning here disposes the transaction uncommitted, so it
			// rolls back.
			var id = (long?)command.ExecuteScalar();
			if (id is null) return Error(StringTable.GetString792());
			// The audit row is written on the same transaction, so it commits or rolls back
			// together with the colour change. Its module is GetString795, the same string
			// SetCatalogOptionActive accepts for colours.
			SetAudit(connection, transaction, colorId == 0 ? StringTable.GetString794() : StringTable.GetString793(), id.Value, StringTable.GetString795());
			transaction.Commit();
			return Json(new { id = id.Value });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString796() + ex.Message);
		}
	}

	public string SaveSize(int sizeId, string label, string group, int sortOrder, bool isActive)
	{
		label = (label ?? StringTable.GetString116()).Trim();
		group = (group ?? StringTable.GetString116()).Trim();
		// The label must be 1 to 30 characters after trimming, and sortOrder must be 0 to 100000
		// inclusive; a label made only of spaces trims to length 0 and is rejected.
		if (label.Length == 0 || label.Length > 30) return Error(StringTable.GetString797());
		if (sortOrder < 0 || sortOrder > 100000) return Error(StringTable.GetString798());
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var transaction = connection.BeginTransaction();
			using var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = sizeId == 0
				? StringTable.GetString800()
				: StringTable.GetString799();
			if (sizeId != 0) command.Parameters.AddWithValue(StringTable.GetString128(), sizeId);
			command.Parameters.AddWithValue(StringTable.GetString450(), label);
			// The group goes through SetText, so a blank group is stored as NULL rather than as
			// text.
			SetText(command, StringTable.GetString801(), group);
			command.Parameters.AddWithValue(StringTable.GetString802(), sortOrder);
			command.Parameters.AddWithValue(StringTable.GetString166(), isActive);
			var id = (long?)command.ExecuteScalar();
			if (id is null) return Error(StringTable.GetString803());
			// Audited under module GetString806, the string SetCatalogOptionActive matches for
			// sizes.
			SetAudit(connection, transaction, sizeId == 0 ? StringTable.GetString805() : StringTable.GetString804(), id.Value, StringTable.GetString806());
			transaction.Commit();
			return Json(new { id = id.Value });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString807() + ex.Message);
		}
	}

	public string SetCatalogOptionActive(string optionType, int optionId, bool isActive)
	{
		// optionType is compared with the two module strings that SaveColor and SaveSize audit
		// with, mapping them to GetString242 and GetString241. Only those two table names are ever
		// concatenated into the SQL.
		var table = optionType == StringTable.GetString795()
			? StringTable.GetString242()
			: optionType == StringTable.GetString806()
				? StringTable.GetString241()
				: StringTable.GetString116();
		// Any other optionType ends on GetString116, and a zero-length table name returns an error
		// before a connection is opened.
		if (table.Length == 0) return Error(StringTable.GetString808());
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var transaction = connection.BeginTransaction();
			using var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = StringTable.GetString809() + table + StringTable.GetString810();
			command.Parameters.AddWithValue(StringTable.GetString166(), isActive);
			command.Parameters.AddWithValue(StringTable.GetString128(), optionId);
			// Zero affected rows means no such id exists in that table; the early return leaves
			// the transaction uncommitted.
			if (command.ExecuteNonQuery() == 0) return Error(StringTable.GetString811());
			// The action is GetString812, then optionType, then GetString813; the module is
			// optionType itself.
			SetAudit(connection, transaction, StringTable.GetString812() + optionType + StringTable.GetString813(), optionId, optionType);
			transaction.Commit();
			return Json(null);
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString814() + ex.Message);
		}
	}

	public string SaveSingleVariant(
		int productId,
		int variantId,
		int colorId,
		int sizeId,
		string sku,
		string barcode,
		int quantity,
		bool isActive)
	{
		// The SKU is trimmed and upper-cased, so the duplicate check and the stored value use the
		// same form; the barcode is only trimmed.
		sku = (sku ?? StringTable.GetString116()).Trim().ToUpperInvariant();
		barcode = (barcode ?? StringTable.GetString116()).Trim();
		if (productId <= 0) return Error(StringTable.GetString815());
		if (sku.Length < 2) return Error(StringTable.GetString816());
		if (quantity < 0) return Error(StringTable.GetString817());
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			// This check runs before the transaction starts and binds SKU, barcode and variantId.
			// Its scalar is a message string, and any non-empty result is returned as the error
			// exactly as received.
			using (var check = connection.CreateCommand())
			{
				check.CommandText = StringTable.GetString818();
				check.Parameters.AddWithValue(StringTable.GetString819(), sku);
				check.Parameters.AddWithValue(StringTable.GetString449(), barcode);
				check.Parameters.AddWithValue(StringTable.GetString128(), variantId);
				var duplicate = (string?)check.ExecuteScalar() ?? StringTable.GetString116();
				if (duplicate.Length > 0) return Error(duplicate);
			}

			using var transaction = connection.BeginTransaction();
			long savedVariantId;
			using (var variantCommand = connection.CreateCommand())
			{
				variantCommand.Transaction = transaction;
				// This is the same statement pair SaveProductVariants uses: zero picks
				// GetString821 and binds no id, while nonzero picks GetString820 and binds the id.
				variantCommand.CommandText = variantId == 0 ? StringTable.GetString821() : StringTable.GetString820();
				if (variantId != 0) variantCommand.Parameters.AddWithValue(StringTable.GetString128(), variantId);
				variantCommand.Parameters.AddWithValue(StringTable.GetString778(), productId);
				// Colour and size ids of zero or less become NULL. The parameters are typed Bigint
				// explicitly so that DBNull still carries a database type.
				variantCommand.Parameters.Add(StringTable.GetString822(), NpgsqlTypes.NpgsqlDbType.Bigint).Value = colorId > 0 ? colorId : DBNull.Value;
				variantCommand.Parameters.Add(StringTable.GetString823(), NpgsqlTypes.NpgsqlDbType.Bigint).Value = sizeId > 0 ? sizeId : DBNull.Value;
				variantCommand.Parameters.AddWithValue(StringTable.GetString819(), sku);
				SetText(variantCommand, StringTable.GetString449(), barcode);
				variantCommand.Parameters.AddWithValue(StringTable.GetString166(), isActive);
				var id = variantCommand.ExecuteScalar();
				if (id is null) return Error(StringTable.GetString824());
				savedVariantId = (long)id;
			}

			long locationId;
			using (var locationCommand = connection.CreateCommand())
			{
				locationCommand.Transaction = transaction;
				locationCommand.CommandText = StringTable.GetString825();
				// The stock location comes from GetString825. A null scalar throws here; the outer
				// catch turns it into an error prefixed with GetString832, and the transaction
				// rolls back when it is disposed.
				locationId = (long)(locationCommand.ExecuteScalar()
					?? throw new InvalidOperationException(StringTable.GetString826()));
			}
			using (var stockCommand = connection.CreateCommand())
			{
				stockCommand.Transaction = transaction;
				// Writes the given quantity for this variant at that single location through
				// GetString827. Unlike SaveProductVariants, no quantity difference is computed or
				// recorded here.
				stockCommand.CommandText = StringTable.GetString827();
				stockCommand.Parameters.AddWithValue(StringTable.GetString160(), locationId);
				stockCommand.Parameters.AddWithValue(StringTable.GetString828(), savedVariantId);
				stockCommand.Parameters.AddWithValue(StringTable.GetString829(), quantity);
				stockCommand.ExecuteNonQuery();
			}

			// Audited against the saved variant id under module GetString473, inside the same
			// transaction.
			SetAudit(connection, transaction, variantId == 0 ? StringTable.GetString831() : StringTable.GetString830(), savedVariantId, StringTable.GetString473());
			transaction.Commit();
			return Json(new { id = savedVariantId });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString832() + ex.Message);
		}
	}

	public string LoadProductCare(int productId)
	{
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var command = connection.CreateCommand();
			command.CommandText = StringTable.GetString833();
			command.Parameters.AddWithValue(StringTable.GetString128(), productId);
			// A null scalar means no product row, which yields GetString834; SaveCareInstructions,
			// SetProductStatus and DeleteProduct use the same not-found text.
			var value = command.ExecuteScalar();
			return value is null
				? Error(StringTable.GetString834())
				: Json(new { careInstructions = (string)value });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString835() + ex.Message);
		}
	}

	public string SaveProductVariants(int productId, string? variantsJson)
	{
		VariantInput[] rows;
		try
		{
			// A null variantsJson falls back to GetString169 before parsing. Property names match
			// case-insensitively, so Sku and sku both bind, and a JSON null result becomes an
			// empty array that the length check below rejects.
			rows = JsonSerializer.Deserialize<VariantInput[]>(
				variantsJson ?? StringTable.GetString169(),
				new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
		}
		catch
		{
			// Any parse or type error, such as a string where Quantity expects a number, returns
			// GetString836 before productId is even checked.
			return Error(StringTable.GetString836());
		}

		if (productId <= 0) return Error(StringTable.GetString837());
		if (rows.Length == 0) return Error(StringTable.GetString838());
		// This blank-SKU check must run before the grouping below, because GroupBy calls Trim on
		// Sku and a null Sku would throw there.
		if (rows.Any(row => string.IsNullOrWhiteSpace(row.Sku))) return Error(StringTable.GetString839());
		if (rows.Any(row => row.Quantity < 0)) return Error(StringTable.GetString840());
		// SKUs are compared after trimming and without regard to case, matching the upper-cased
		// form saved later; for example, "ab-1" and " AB-1 " count as duplicates.
		if (rows.GroupBy(row => row.Sku.Trim(), StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
		    return Error(StringTable.GetString841());

		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var transaction = connection.BeginTransaction();
			long locationId;
			using (var locationCommand = connection.CreateCommand())
			{
				locationCommand.Transaction = transaction;
				// A single stock location is fetched once and used for every row; if none is
				// returned, the whole save fails.
				locationCommand.CommandText = StringTable.GetString842();
				locationId = (long)(locationCommand.ExecuteScalar()
					?? throw new InvalidOperationException(StringTable.GetString843()));
			}
			// Collects the id of every variant saved in this call, inserted or updated, for the
			// final statement that receives them as an array.
			var keptVariantIds = new List<long>();
			foreach (var row in rows)
			{
				long variantId;
				using (var command = connection.CreateCommand())
				{
					command.Transaction = transaction;
					// A row Id greater than zero updates through GetString820; zero or a negative
					// Id inserts through GetString821.
					command.CommandText = row.Id > 0 ? StringTable.GetString820() : StringTable.GetString821();
					if (row.Id > 0) command.Parameters.AddWithValue(StringTable.GetString128(), row.Id);
					command.Parameters.AddWithValue(StringTable.GetString778(), productId);
					command.Parameters.Add(StringTable.GetString822(), NpgsqlTypes.NpgsqlDbType.Bigint).Value = row.ColorId > 0 ? row.ColorId : DBNull.Value;
					command.Parameters.Add(StringTable.GetString823(), NpgsqlTypes.NpgsqlDbType.Bigint).Value = row.SizeId > 0 ? row.SizeId : DBNull.Value;
					command.Parameters.AddWithValue(StringTable.GetString819(), row.Sku.Trim().ToUpperInvariant());
					SetText(command, StringTable.GetString449(), row.Barcode);
					command.Parameters.AddWithValue(StringTable.GetString166(), row.IsActive);
					var id = command.ExecuteScalar();
					if (id is null) return Error(StringTable.GetString844());
					variantId = (long)id;
					keptVariantIds.Add(variantId);
				}

				// The current quantity is read before it is overwritten, so the difference
				// reflects this save only; a missing stock row reads as zero.
				var currentQuantity = 0;
				using (var command = connection.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = StringTable.GetString845();
					command.Parameters.AddWithValue(StringTable.GetString160(), locationId);
					command.Parameters.AddWithValue(StringTable.GetString828(), variantId);
					var value = command.ExecuteScalar();
					if (value is not null) currentQuantity = (int)value;
				}
				using (var command = connection.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = StringTable.GetString846();
					command.Parameters.AddWithValue(StringTable.GetString160(), locationId);
					command.Parameters.AddWithValue(StringTable.GetString828(), variantId);
					command.Parameters.AddWithValue(StringTable.GetString829(), row.Quantity);
					command.ExecuteNonQuery();
				}
				// Example: a stored 7 and a requested 4 give -3, which is written through
				// GetString847 together with the product id. An unchanged quantity writes no such
				// row.
				var difference = row.Quantity - currentQuantity;
				if (difference != 0)
				{
					using var command = connection.CreateCommand();
					command.Transaction = transaction;
					command.CommandText = StringTable.GetString847();
					command.Parameters.AddWithValue(StringTable.GetString160(), locationId);
					command.Parameters.AddWithValue(StringTable.GetString828(), variantId);
					command.Parameters.AddWithValue(StringTable.GetString758(), difference);
					command.Parameters.AddWithValue(StringTable.GetString848(), productId);
					command.ExecuteNonQuery();
				}
			}
			using (var command = connection.CreateCommand())
			{
				command.Transaction = transaction;
				// Runs after every row has been saved, so the array passed to GetString849 holds
				// each new id as well as each updated one.
				command.CommandText = StringTable.GetString849();
				command.Parameters.AddWithValue(StringTable.GetString778(), productId);
				// The kept ids are bound as a typed bigint array so that Npgsql sends a matching
				// array parameter.
				command.Parameters.Add(StringTable.GetString850(), NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Bigint).Value = keptVariantIds.ToArray();
				command.ExecuteNonQuery();
			}
			// One audit row covers the whole batch and is keyed by product id, not by variant.
			SetAudit(connection, transaction, StringTable.GetString851(), productId, StringTable.GetString848());
			transaction.Commit();
			return Json(null);
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString852() + ex.Message);
		}
	}

	public string SaveCareInstructions(int productId, string? careInstructions)
	{
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var command = connection.CreateCommand();
			// Runs without a transaction or an audit row. Blank text is stored as NULL through
			// SetText, and zero affected rows yields the not-found message.
			command.CommandText = StringTable.GetString853();
			SetText(command, StringTable.GetString854(), careInstructions);
			command.Parameters.AddWithValue(StringTable.GetString128(), productId);
			if (command.ExecuteNonQuery() == 0) return Error(StringTable.GetString834());
			return Json(null);
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString855() + ex.Message);
		}
	}

	public string SaveProduct(
		int productId,
		string name,
		string sku,
		int categoryId,
		int brandId,
		string status,
		string description,
		double costPrice,
		double sellPrice,
		bool taxIncluded,
		double discountPercent,
		string barcode,
		int reorderLevel,
		string shelfLocation,
		string imageUrl)
	{
		name = (name ?? StringTable.GetString116()).Trim();
		sku = (sku ?? StringTable.GetString116()).Trim().ToUpperInvariant();
		barcode = (barcode ?? StringTable.GetString116()).Trim();
		// An unknown or null status is not rejected but coerced by ValidStatus.
		status = ValidStatus(status);
		if (name.Length < 2) return Error(StringTable.GetString856());
		if (sku.Length < 2) return Error(StringTable.GetString857());
		if (categoryId <= 0) return Error(StringTable.GetString858());
		// Prices must be non-negative, and the sell price must be at least the cost: cost 20 with
		// sell 15 is rejected, while equal prices pass.
		if (costPrice < 0 || sellPrice < 0) return Error(StringTable.GetString859());
		if (sellPrice < costPrice) return Error(StringTable.GetString860());
		// The discount must lie between 0 and 100 inclusive, so 100 passes and 100.5 fails.
		if (discountPercent < 0 || discountPercent > 100) return Error(StringTable.GetString861());
		if (reorderLevel < 0) return Error(StringTable.GetString862());

		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			// The duplicate check runs outside the transaction with the product id bound; a
			// non-empty message string is returned as the error.
			using (var check = connection.CreateCommand())
			{
				check.CommandText = StringTable.GetString863();
				check.Parameters.AddWithValue(StringTable.GetString819(), sku);
				check.Parameters.AddWithValue(StringTable.GetString449(), barcode);
				check.Parameters.AddWithValue(StringTable.GetString128(), productId);
				var duplicate = (string?)check.ExecuteScalar() ?? StringTable.GetString116();
				if (duplicate.Length > 0) return Error(duplicate);
			}

			using var transaction = connection.BeginTransaction();
			long id;
			using (var command = connection.CreateCommand())
			{
				command.Transaction = transaction;
				// A productId of zero picks GetString865 and binds no id; any other value picks
				// GetString864 and binds it.
				command.CommandText = productId == 0 ? StringTable.GetString865() : StringTable.GetString864();
				if (productId != 0) command.Parameters.AddWithValue(StringTable.GetString128(), productId);
				command.Parameters.AddWithValue(StringTable.GetString819(), sku);
				command.Parameters.AddWithValue(StringTable.GetString150(), name);
				command.Parameters.AddWithValue(StringTable.GetString866(), categoryId);
				// categoryId was already required to be positive, while brandId is optional: zero
				// or less is stored as NULL.
				command.Parameters.Add(StringTable.GetString867(), NpgsqlTypes.NpgsqlDbType.Bigint).Value = brandId > 0 ? brandId : DBNull.Value;
				command.Parameters.AddWithValue(StringTable.GetString479(), status);
				SetText(command, StringTable.GetString360(), description);
				// The double values are cast to decimal; NaN, infinity or values outside the
				// decimal range throw OverflowException, which the catch turns into a GetString879
				// error.
				command.Parameters.AddWithValue(StringTable.GetString868(), (decimal)costPrice);
				command.Parameters.AddWithValue(StringTable.GetString869(), (decimal)sellPrice);
				command.Parameters.AddWithValue(StringTable.GetString870(), taxIncluded);
				command.Parameters.AddWithValue(StringTable.GetString871(), (decimal)discountPercent);
				SetText(command, StringTable.GetString449(), barcode);
				command.Parameters.AddWithValue(StringTable.GetString872(), reorderLevel);
				SetText(command, StringTable.GetString873(), shelfLocation);
				var value = command.ExecuteScalar();
				if (value is null) return Error(StringTable.GetString874());
				id = (long)value;
			}

			// Only a new product gets this extra GetString875 row. It is keyed by the new id, its
			// SKU is the product SKU with GetString876 appended, and it shares the product
			// barcode.
			if (productId == 0)
			{
				using var command = connection.CreateCommand();
				command.Transaction = transaction;
				command.CommandText = StringTable.GetString875();
				command.Parameters.AddWithValue(StringTable.GetString778(), id);
				command.Parameters.AddWithValue(StringTable.GetString819(), sku + StringTable.GetString876());
				SetText(command, StringTable.GetString449(), barcode);
				command.ExecuteNonQuery();
			}

			// The image change runs on the same transaction, so a failure there also undoes the
			// product save.
			SaveProductImage(connection, transaction, id, imageUrl);
			SetAudit(connection, transaction, productId == 0 ? StringTable.GetString878() : StringTable.GetString877(), id, StringTable.GetString848());
			transaction.Commit();
			return Json(new
			{
				id = id
			});
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString879() + ex.Message);
		}
	}

	public string SetProductStatus(int productId, string status)
	{
		// Coerced the same way as in SaveProduct, so any unrecognised value is stored as
		// GetString166.
		status = ValidStatus(status);
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var transaction = connection.BeginTransaction();
			using var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = StringTable.GetString880();
			command.Parameters.AddWithValue(StringTable.GetString479(), status);
			command.Parameters.AddWithValue(StringTable.GetString128(), productId);
			// Zero affected rows means the id does not exist; the early return rolls back through
			// dispose.
			if (command.ExecuteNonQuery() == 0) return Error(StringTable.GetString834());
			SetAudit(connection, transaction, StringTable.GetString881(), productId, StringTable.GetString848());
			transaction.Commit();
			return Json(null);
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString882() + ex.Message);
		}
	}

	public string DeleteProduct(int productId)
	{
		if (productId <= 0) return Error(StringTable.GetString883());
		try
		{
			using var connection = ConnectionProvider.OpenConnection();
			using var transaction = connection.BeginTransaction();
			using (var check = connection.CreateCommand())
			{
				check.Transaction = transaction;
				// This check runs inside the transaction. A true result blocks the deletion with
				// GetString885, and a null scalar counts as false.
				check.CommandText = StringTable.GetString884();
				check.Parameters.AddWithValue(StringTable.GetString128(), productId);
				if ((bool)(check.ExecuteScalar() ?? false)) return Error(StringTable.GetString885());
			}

			using (var command = connection.CreateCommand())
			{
				command.Transaction = transaction;
				// GetString886, GetString887 and GetString888 each run with the product id before
				// the final GetString889, and their row counts are ignored. GetString887 is also
				// the text SaveProductImage runs when the image URL is blank.
				command.CommandText = StringTable.GetString886();
				command.Parameters.AddWithValue(StringTable.GetString128(), productId);
				command.ExecuteNonQuery();
			}
			using (var command = connection.CreateCommand())
			{
				command.Transaction = transaction;
				command.CommandText = StringTable.GetString887();
				command.Parameters.AddWithValue(StringTable.GetString128(), productId);
				command.ExecuteNonQuery();
			}
			using (var command = connection.CreateCommand())
			{
				command.Transaction = transaction;
				command.CommandText = StringTable.GetString888();
				command.Parameters.AddWithValue(StringTable.GetString128(), productId);
				command.ExecuteNonQuery();
			}
			using (var command = connection.CreateCommand())
			{
				command.Transaction = transaction;
				command.CommandText = StringTable.GetString889();
				command.Parameters.AddWithValue(StringTable.GetString128(), productId);
				// Only this last statement's row count decides not-found; returning here rolls
				// back the three earlier statements as well.
				if (command.ExecuteNonQuery() == 0) return Error(StringTable.GetString834());
			}

			SetAudit(connection, transaction, StringTable.GetString890(), productId, StringTable.GetString848());
			transaction.Commit();
			return Json(null);
		}
		catch (PostgresException ex) when (ex.SqlState == StringTable.GetString891())
		{
			// A PostgresException whose SqlState equals GetString891 is mapped to the fixed
			// GetString892 message instead of the raw database text.
			return Error(StringTable.GetString892());
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString893() + ex.Message);
		}
	}

	public string ExportProducts()
	{
		try
		{
			// Builds on the JSON that LoadProducts returns rather than querying again, so the
			// export holds exactly the list data, and a load failure surfaces as its error
			// message.
			using var document = JsonDocument.Parse(LoadProducts());
			JsonElement root = document.RootElement;
			// If the boolean under GetString107 is false, the string under GetString108 is
			// returned as the error, or GetString894 when that value is JSON null.
			if (!root.GetProperty(StringTable.GetString107()).GetBoolean())
			{
				return Error(root.GetProperty(StringTable.GetString108()).GetString() ?? StringTable.GetString894());
			}

			// Descends into GetString895 and then the array under GetString240; a missing property
			// throws KeyNotFoundException and ends in the GetString908 error.
			JsonElement products = root.GetProperty(StringTable.GetString895()).GetProperty(StringTable.GetString240());
			// The folder is MyDocuments joined with GetString188 and GetString896; CreateDirectory
			// does nothing when the folder already exists.
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.GetString188(), StringTable.GetString896());
			Directory.CreateDirectory(folder);
			// The file name embeds the local time formatted by GetString504. Because StreamWriter
			// is opened with append set to false, an existing file with the same name is
			// overwritten.
			var path = Path.Combine(folder, StringTable.GetString897() + DateTime.Now.ToString(StringTable.GetString504()) + StringTable.GetString898());
			// UTF8Encoding(true) writes a byte order mark at the start of the file.
			using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
			writer.WriteLine(StringTable.GetString899());
			foreach (var product in products.EnumerateArray())
			{
				// Each property name read here must match a camelCase name that LoadProducts
				// emits. Text goes through QuoteCsv, and the two decimals and the int64 use the
				// invariant culture, so the separator does not follow the machine locale.
				writer.WriteLine(string.Join(',',
					QuoteCsv(product.GetProperty(StringTable.GetString819()).GetString()),
					QuoteCsv(product.GetProperty(StringTable.GetString150()).GetString()),
					QuoteCsv(product.GetProperty(StringTable.GetString900()).GetString()),
					QuoteCsv(product.GetProperty(StringTable.GetString901()).GetString()),
					QuoteCsv(product.GetProperty(StringTable.GetString902()).GetString()),
					product.GetProperty(StringTable.GetString903()).GetDecimal().ToString(CultureInfo.InvariantCulture),
					product.GetProperty(StringTable.GetString904()).GetDecimal().ToString(CultureInfo.InvariantCulture),
					product.GetProperty(StringTable.GetString905()).GetInt64().ToString(CultureInfo.InvariantCulture),
					QuoteCsv(product.GetProperty(StringTable.GetString449()).GetString()),
					QuoteCsv(product.GetProperty(StringTable.GetString906()).GetString())));
			}
			// The returned path is the full file path, so the caller can locate the export.
			return Json(new { path = path, message = StringTable.GetString907() });
		}
		catch (Exception ex)
		{
			return Error(StringTable.GetString908() + ex.Message);
		}
	}

	/// <summary>
	/// Runs on the caller's transaction. A null or blank URL runs GetString887 for the product and
	/// returns early; any other URL runs GetString909 with the trimmed value bound as GetString910.
	/// </summary>
	private static void SaveProductImage(NpgsqlConnection connection, NpgsqlTransaction transaction, long productId, string? imageUrl)
	{
		imageUrl = (imageUrl ?? StringTable.GetString116()).Trim();
		using var command = connection.CreateCommand();
		command.Transaction = transaction;
		if (imageUrl.Length == 0)
		{
			command.CommandText = StringTable.GetString887();
			command.Parameters.AddWithValue(StringTable.GetString128(), productId);
			command.ExecuteNonQuery();
			return;
		}
		command.CommandText = StringTable.GetString909();
		command.Parameters.AddWithValue(StringTable.GetString128(), productId);
		command.Parameters.AddWithValue(StringTable.GetString910(), imageUrl);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Runs a parameterless query and calls map once for each row while the reader is positioned on
	/// it, so map must copy values out rather than keep the reader. The reader is disposed before
	/// returning, which frees the connection for the next command; no rows give an empty list.
	/// </summary>
	private static List<object> Reference(NpgsqlConnection connection, string sql, Func<NpgsqlDataReader, object> map)
	{
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		using var reader = command.ExecuteReader();
		var rows = new List<object>();
		while (reader.Read()) rows.Add(map(reader));
		return rows;
	}

	/// <summary>
	/// Keeps GetString312 and GetString911 as they are and turns every other value, null included,
	/// into GetString166.
	/// </summary>
	private static string ValidStatus(string status)
	{
		return status == StringTable.GetString312() || status == StringTable.GetString911() ? status : StringTable.GetString166();
	}

	private static string StatusLabel(string status)
	{
		// GetString914 covers every status other than the two compared here, matching what
		// ValidStatus coerces.
		return status == StringTable.GetString312()
			? StringTable.GetString912()
			: status == StringTable.GetString911()
				? StringTable.GetString913()
				: StringTable.GetString914();
	}

	/// <summary>
	/// Zero or a negative quantity gives GetString774. Otherwise the low threshold is the reorder
	/// level but never below 1: with reorder level 0, quantity 1 is GetString775; with reorder
	/// level 5, quantities 1 to 5 are GetString775 and 6 upward are GetString915.
	/// </summary>
	private static string StockState(long quantity, int reorderLevel)
	{
		if (quantity <= 0) return StringTable.GetString774();
		if (quantity <= Math.Max(1, reorderLevel)) return StringTable.GetString775();
		return StringTable.GetString915();
	}

	private static string StockLabel(long quantity, int reorderLevel)
	{
		// For the two in-stock buckets the quantity sits between GetString917 or GetString919 and
		// GetString918; for example, quantity 3 in the low bucket gives GetString917, then 3, then
		// GetString918.
		var state = StockState(quantity, reorderLevel);
		return state == StringTable.GetString774()
			? StringTable.GetString916()
			: state == StringTable.GetString775()
				? StringTable.GetString917() + quantity + StringTable.GetString918()
				: StringTable.GetString919() + quantity + StringTable.GetString918();
	}

	private static string StockVariant(long quantity, int reorderLevel)
	{
		// Returns one fixed string per bucket, chosen by the same StockState call as the label.
		var state = StockState(quantity, reorderLevel);
		return state == StringTable.GetString774()
			? StringTable.GetString920()
			: state == StringTable.GetString775()
				? StringTable.GetString921()
				: StringTable.GetString285();
	}

	private static string Money(decimal value)
	{
		// Uses the invariant culture so the formatted price does not depend on the machine locale.
		return value.ToString(StringTable.GetString582(), CultureInfo.InvariantCulture);
	}

	private static string QuoteCsv(string? value)
	{
		// Null becomes GetString116. The first-character test against GetString723 looks at the
		// raw value before GetString724 is prepended and before GetString431 is replaced with
		// GetString725 and wrapped around the result.
		value ??= StringTable.GetString116();
		if (value.Length > 0 && StringTable.GetString723().Contains(value[0])) value = StringTable.GetString724() + value;
		return StringTable.GetString431() + value.Replace(StringTable.GetString431(), StringTable.GetString725()) + StringTable.GetString431();
	}

	/// <summary>
	/// Deserialization target for the SaveProductVariants rows. An Id of zero or less means a new
	/// variant, colour and size ids of zero or less are stored as NULL, and a row that omits
	/// IsActive stays active.
	/// </summary>
	private sealed class VariantInput
	{
		public int Id { get; set; }
		public int ColorId { get; set; }
		public int SizeId { get; set; }
		public string Sku { get; set; } = StringTable.GetString116();
		public string Barcode { get; set; } = StringTable.GetString116();
		public int Quantity { get; set; }
		public bool IsActive { get; set; } = true;
	}

	private static void SetText(NpgsqlCommand command, string name, string? value)
	{
		// Null, empty or whitespace-only text becomes a Text-typed NULL; any other value is stored
		// trimmed.
		command.Parameters.Add(name, NpgsqlTypes.NpgsqlDbType.Text).Value =
			string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
	}

	/// <summary>
	/// Inserts through GetString922 on the caller's transaction, so the audit row is committed or
	/// rolled back together with the change it records.
	/// </summary>
	private static void SetAudit(NpgsqlConnection connection, NpgsqlTransaction transaction, string action, long recordId, string module = "product")
	{
		using var command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = StringTable.GetString922();
		command.Parameters.AddWithValue(StringTable.GetString179(), action);
		command.Parameters.AddWithValue(StringTable.GetString180(), module);
		command.Parameters.AddWithValue(StringTable.GetString128(), recordId);
		command.ExecuteNonQuery();
	}

	private static string Json(object? data)
	{
		// Success envelope: success is true, and data holds the payload, which is null for
		// Json(null).
		return JsonSerializer.Serialize(new { success = true, data }, JsonOptions);
	}

	private static string Error(string message)
	{
		// Failure envelope: success is false, and error holds the message; this is the shape
		// ExportProducts checks when it reads the output of LoadProducts.
		return JsonSerializer.Serialize(new { success = false, error = message }, JsonOptions);
	}
}
