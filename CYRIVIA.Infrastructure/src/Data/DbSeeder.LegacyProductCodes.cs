/*
 * Links products in the application database to stock codes from a legacy SQL Server database, and
 * creates products for codes that still have none. It first reads every legacy stock row, plus the
 * distinct codes on sales orders dated 2025 or later. It then assigns codes to existing products
 * whose normalized name matches a legacy row. Next it imports products for order codes that remain
 * unmatched, deriving unit and type from keywords in the legacy name. The whole pass runs only
 * while at most ten products carry a legacy code.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.Governance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Operations;
using CYRIVIA.Domain.Entities.Planning;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    public async Task SeedAsync()
    {
        // LegacyCode mapping: match existing products with VALRETOR2013 codes by name
        var mappedCount = await _context.Products.CountAsync(p => p.LegacyCode != null && p.LegacyCode != "");
        // This threshold counts deleted products too, so 11 or more coded rows skip the whole
        // pass, including the import.
        if (mappedCount <= 10)
        {
            Console.WriteLine("[SEEDER] Matching products with VALRETOR2013 legacy codes...");
            var legacyProducts = new List<(string Code, string Name)>();
            var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var legacyConnStr = "Server=localhost;Database=VALRETOR2013;Integrated Security=True;TrustServerCertificate=True;MultipleActiveResultSets=True";
                await using var legacyConn = new Microsoft.Data.SqlClient.SqlConnection(legacyConnStr);
                await legacyConn.OpenAsync();
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT LTRIM(RTRIM(STK_STNO)) as Code, LTRIM(RTRIM(STK_STADI)) as Name FROM DB_STOKLAR WHERE STK_STNO IS NOT NULL", legacyConn);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The `as string` cast turns a database NULL into null, which is then replaced
                    // by an empty string, so rows with a null name still keep their code.
                    var code = (reader["Code"] as string) ?? "";
                    var name = (reader["Name"] as string) ?? "";
                    if (!string.IsNullOrWhiteSpace(code))
                        legacyProducts.Add((code, name));
                }
                // Also read codes used in recent orders (2025+)
                await using var orderCmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT DISTINCT LTRIM(RTRIM(d.ADT_STNO)) as Code, MAX(LTRIM(RTRIM(d.ADT_STADI))) as Name FROM DB_SATISDATA d INNER JOIN DB_SATISSICIL s ON d.ADT_KNUM = s.ASC_KNUM_TUR WHERE s.ASC_TAR >= '20250101' AND d.ADT_STNO IS NOT NULL AND LTRIM(RTRIM(d.ADT_STNO)) != '' GROUP BY LTRIM(RTRIM(d.ADT_STNO))", legacyConn);
                // The first reader is still open at this point, so a second reader on the same
                // connection relies on MultipleActiveResultSets in the connection string.
                await using var orderReader = await orderCmd.ExecuteReaderAsync();
                while (await orderReader.ReadAsync())
                {
                    var code = (orderReader["Code"] as string) ?? "";
                    if (!string.IsNullOrWhiteSpace(code))
                        usedCodes.Add(code);
                }
                Console.WriteLine($"[SEEDER] Read {legacyProducts.Count} products from DB_STOKLAR, {usedCodes.Count} codes used in 2025+ orders");
            }
            catch (Exception ex)
            {
                // Any connection or query failure ends the method before any product is touched.
                Console.WriteLine($"[SEEDER] WARNING: Could not connect to VALRETOR2013: {ex.Message}");
                Console.WriteLine("[SEEDER] Skipping product LegacyCode mapping");
                return;
            }

            // A second DB_STOKLAR row with the same trimmed code (case ignored) is folded into
            // the first, whose name is kept.
            var legacyNameByCode = legacyProducts.GroupBy(p => p.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
            // These entities are tracked by the context, so setting LegacyCode on a match below is
            // persisted by the following SaveChangesAsync.
            var existingProducts = await _context.Products.Where(p => !p.IsDeleted).ToListAsync();
            var alreadyMapped = existingProducts.Where(p => !string.IsNullOrWhiteSpace(p.LegacyCode)).Select(p => p.LegacyCode!.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // When two products normalize to the same key, the first one loaded is the only one
            // that can be matched.
            var productsByName = new Dictionary<string, Product>();
            foreach (var p in existingProducts)
            {
                var key = NormalizeProductName(p.ProductName);
                if (!productsByName.ContainsKey(key))
                    productsByName[key] = p;
            }

            int matched = 0;
            // A legacy code is assigned only if no product already holds it, it appears in a 2025+
            // order, and its normalized name finds a product that has no code yet.
            foreach (var (code, name) in legacyProducts)
            {
                if (alreadyMapped.Contains(code))
                    continue;
                if (!usedCodes.Contains(code))
                    continue;
                var normalizedName = NormalizeProductName(name);
                // The empty-code check stops a product that received a code earlier in this loop
                // from being overwritten by a later row with the same name.
                if (productsByName.TryGetValue(normalizedName, out var match) && string.IsNullOrWhiteSpace(match.LegacyCode))
                {
                    match.LegacyCode = code;
                    matched++;
                }
            }
            if (matched > 0)
            {
                await _context.SaveChangesAsync();
                Console.WriteLine($"[SEEDER] Matched {matched} existing products with VALRETOR2013 legacy codes");
            }

            // Codes are reread from the database after the save, so the set now includes the codes
            // just assigned.
            var allNow = await _context.Products.Where(p => !p.IsDeleted && p.LegacyCode != null && p.LegacyCode != "").Select(p => p.LegacyCode).ToListAsync();
            alreadyMapped = allNow.Select(c => c!.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missingCodes = usedCodes.Where(c => !alreadyMapped.Contains(c)).ToList();
            Console.WriteLine($"[SEEDER] {missingCodes.Count} product codes still missing from VALRETOR_HAMUR");

            if (missingCodes.Count > 0)
            {
                var currency = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "TRY");
                var unitPkt = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "PKT");
                var unitAd = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "AD");
                var unitKg = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "KG");
                var brand = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "KR");
                // No ordering is applied, so whichever category the database returns first becomes
                // the category for every imported product.
                var category = await _context.ProductCategories.FirstOrDefaultAsync();

                // All six lookups must succeed; otherwise the method returns before the final
                // count is logged.
                if (currency != null && unitPkt != null && unitAd != null && unitKg != null && brand != null && category != null)
                {
                    int imported = 0;
                    foreach (var code in missingCodes)
                    {
                        // Codes found only in orders and not in DB_STOKLAR get a generated
                        // placeholder name.
                        var name = legacyNameByCode.TryGetValue(code, out var n) ? n : $"Legacy Product {code}";
                        var nameUpper = name.ToUpper();
                        int baseUnitId = unitPkt.Id;
                        string productType = "Mamul";
                        // The first matching keyword group wins. For example, "UN 50 KG PALET"
                        // contains PALET, so it becomes Ambalaj counted in AD, even though it also
                        // contains "UN ". A name matching neither group keeps PKT and Mamul.
                        if (nameUpper.Contains("PALET") || nameUpper.Contains("KOLI") || nameUpper.Contains("VAKUM") || nameUpper.Contains("APARAT"))
                        {
                            baseUnitId = unitAd.Id;
                            productType = "Ambalaj";
                        }
                        else if (nameUpper.Contains("UN ") || nameUpper.Contains("SEKER") || nameUpper.Contains("YAG ") || nameUpper.Contains("MAYA") || nameUpper.Contains("YUMURTA") || nameUpper.Contains("NIS"))
                        {
                            baseUnitId = unitKg.Id;
                            productType = "Hammadde";
                        }
                        // Short codes are zero-padded to four characters, so "37" becomes
                        // "LEG-0037". Longer codes are left as they are, so "12345" becomes
                        // "LEG-12345".
                        var productCode = $"LEG-{code.PadLeft(4, '0')}";
                        var product = new Product
                        {
                            LegacyCode = code,
                            ProductCode = productCode,
                            ProductName = name,
                            ProductType = productType,
                            ProductClass = "Legacy Import",
                            CategoryId = category.Id,
                            BrandId = brand.Id,
                            BaseUnitId = baseUnitId,
                            CurrencyId = currency.Id,
                            RequiresLotTracking = false,
                            RequiresExpiryDate = false,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };
                        _context.Products.Add(product);
                        imported++;
                    }
                    // A single save inserts every imported product at once.
                    await _context.SaveChangesAsync();
                    Console.WriteLine($"[SEEDER] Imported {imported} missing products from VALRETOR2013 for order matching");
                }
                else
                {
                    Console.WriteLine("[SEEDER] WARNING: Missing reference data, cannot import missing products");
                    return;
                }
            }

            // This count is not filtered on IsDeleted, matching the check at the top that decides
            // whether the pass runs again.
            var finalCount = await _context.Products.CountAsync(p => p.LegacyCode != null && p.LegacyCode != "");
            Console.WriteLine($"[SEEDER] Total products with LegacyCode: {finalCount}");
        }
        else
        {
            Console.WriteLine($"[SEEDER] Product LegacyCode mapping already done ({mappedCount} mapped), skipping...");
        }
    }
}
