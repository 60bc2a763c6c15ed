/*
 * Seeds the four standard price lists and their items, and repairs some earlier data first. It
 * soft-deletes duplicate price rows and the FIY1/FIY2/FIY3 lists, and rewrites the TOPTANCI
 * customer type and the TICARI MAL product type. It then creates or reuses the SATIS-TOPTAN,
 * SATIS-BAYI, SATIS-PERAKENDE and ALIS-GENEL headers. If it can read the VALRETOR2013 SQL Server
 * database, it fills the sales items from its stock prices and assigns customers to lists from its
 * flags; if not, it derives prices from ListPrice. All items pass through one shared addedKeys
 * set, are saved in a single batch, and an existing empty TEMEL list is filled last.
 */
using System.Data;
using CYRIVIA.Domain.Entities.Auth;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.WMS;
using CYRIVIA.Domain.Enums;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Runs as one pass with no transaction around it; each repair step saves on its own, so a
    /// failure partway leaves the earlier steps committed.
    /// </summary>
    private async Task SeedPriceListsAsync()
    {
        // 0. Mevcut duplicate fiyatları temizle
        int cleaned = await _context.Database.ExecuteSqlRawAsync(@"
            UPDATE pli SET pli.IsActive = 0, pli.IsDeleted = 1
            FROM MDM.PriceListItems pli
            INNER JOIN (
                SELECT PriceListId, ProductId, MIN(Id) AS KeepId
                FROM MDM.PriceListItems
                WHERE IsActive = 1 AND IsDeleted = 0
                GROUP BY PriceListId, ProductId
                HAVING COUNT(*) > 1
            ) dup ON pli.PriceListId = dup.PriceListId AND pli.ProductId = dup.ProductId AND pli.Id > dup.KeepId
            WHERE pli.IsActive = 1 AND pli.IsDeleted = 0");
        // ExecuteSqlRawAsync returns the affected row count. Among active rows sharing a
        // (PriceListId, ProductId) pair, only the lowest Id is kept. For example, Ids 5, 9 and 12
        // for the same pair leave 5 active and mark 9 and 12 deleted.
        if (cleaned > 0)
            Console.WriteLine($"[SEEDER] {cleaned} duplicate PriceListItems cleaned up");

        // Zaten fiyat listesi varsa ve dolu ise atla
        var existingSatisToptan = await _context.PriceLists
            .FirstOrDefaultAsync(pl => pl.Code == "SATIS-TOPTAN");
        if (existingSatisToptan != null)
        {
            // Only SATIS-TOPTAN is inspected. Active items there end the whole method, whatever
            // the other three lists contain.
            var itemCount = await _context.PriceListItems
                .CountAsync(i => i.PriceListId == existingSatisToptan.Id && i.IsActive);
            if (itemCount > 0)
            {
                Console.WriteLine("[SEEDER] Price lists already seeded with items, skipping...");
                return;
            }
            // Listeler var ama ürün yoksa — kalemleri doldurmaya devam et (VALRETOR2013'ten)
            Console.WriteLine("[SEEDER] Price list headers exist but no items — filling items from VALRETOR2013...");
        }

        // ESKİ YANLIŞ FİYAT LİSTELERİ (FIY1/FIY2/FIY3)
        var oldLists = await _context.PriceLists
            .Where(pl => pl.Code == "FIY1" || pl.Code == "FIY2" || pl.Code == "FIY3")
            .ToListAsync();
        // This is a soft delete: the rows stay in the table with IsActive false and IsDeleted
        // true.
        foreach (var old in oldLists)
        {
            old.IsActive = false;
            old.IsDeleted = true;
        }
        if (oldLists.Count > 0)
        {
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {oldLists.Count} old price lists (FIY1/2/3) soft-deleted");
        }

        // ESKİ YANLIŞ MÜŞTERİ TİPLERİ DÜZELTMESİ
        // TOPTANCI özel bir tip değildir, TOPTAN ile aynıdır - düzelt
        var wrongTypes = await _context.BusinessPartners
            .Where(bp => bp.CustomerType == "TOPTANCI")
            .ToListAsync();
        // TOPTANCI is rewritten to TOPTAN here and again in the customer loops further down. This
        // keeps later filters on CustomerType from seeing the old value.
        if (wrongTypes.Count > 0)
        {
            foreach (var bp in wrongTypes)
                bp.CustomerType = "TOPTAN";
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {wrongTypes.Count} customers fixed: TOPTANCI → TOPTAN");
        }

        // ESKİ YANLIŞ ÜRÜN TİPLERİ DÜZELTMESİ
        var wrongProductTypes = await _context.Products
            .Where(p => p.ProductType == "TICARI MAL")
            .ToListAsync();
        if (wrongProductTypes.Count > 0)
        {
            foreach (var p in wrongProductTypes)
                p.ProductType = "Ticari";
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {wrongProductTypes.Count} products fixed: TICARI MAL → Ticari");
        }

        // FirstAsync throws if no TRY currency row exists. That aborts the seeding before any list
        // header is created.
        var currency = await _context.Currencies.FirstAsync(c => c.CurrencyCode == "TRY");

        // Proje standardı: 4 Fiyat Listesi
        // 1) SATIS-TOPTAN  : Toptan / Zincir müşteri fiyatları (VALRETOR2013 STK_FIY1)
        // 2) SATIS-BAYI    : Bayi/Distribütör fiyatları       (VALRETOR2013 STK_FIY2)
        // 3) SATIS-PERAKENDE: Perakende fiyatları              (VALRETOR2013 STK_FIY3)
        // 4) ALIS-GENEL    : Hammadde/Ticari ürün alış fiyatları
        PriceList satisToptan, satisBayi, satisPerakende, alisGenel;

        // When SATIS-TOPTAN exists, the other three codes must exist too, because FirstAsync
        // throws on any one that is missing.
        if (existingSatisToptan != null)
        {
            // Listeler zaten var — sadece kalemleri eklemeyi dene
            satisToptan = existingSatisToptan;
            satisBayi = await _context.PriceLists.FirstAsync(pl => pl.Code == "SATIS-BAYI");
            satisPerakende = await _context.PriceLists.FirstAsync(pl => pl.Code == "SATIS-PERAKENDE");
            alisGenel = await _context.PriceLists.FirstAsync(pl => pl.Code == "ALIS-GENEL");
        }
        else
        {
            satisToptan = new PriceList
            {
                Code = "SATIS-TOPTAN",
                Name = "Toptan Satış Fiyat Listesi",
                Description = "VALRETOR2013 STK_FIY1 - Toptan/Zincir müşteri fiyatları",
                ListType = PriceListType.CustomerSales,
                CustomerTypeFilter = "TOPTAN",
                CurrencyId = currency.Id,
                EffectiveDate = new DateTime(2025, 1, 1),
                Priority = 100,
                IsDefault = true,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            satisBayi = new PriceList
            {
                Code = "SATIS-BAYI",
                Name = "Bayi/Distribütör Satış Fiyat Listesi",
                Description = "VALRETOR2013 STK_FIY2 - Bayi/Distribütör fiyatları",
                ListType = PriceListType.CustomerSales,
                CustomerTypeFilter = "Distribütör",
                CurrencyId = currency.Id,
                EffectiveDate = new DateTime(2025, 1, 1),
                Priority = 200,
                IsDefault = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            satisPerakende = new PriceList
            {
                Code = "SATIS-PERAKENDE",
                Name = "Perakende Satış Fiyat Listesi",
                Description = "VALRETOR2013 STK_FIY3 - Perakende müşteri fiyatları",
                ListType = PriceListType.CustomerSales,
                CustomerTypeFilter = "PERAKENDE",
                CurrencyId = currency.Id,
                EffectiveDate = new DateTime(2025, 1, 1),
                Priority = 300,
                IsDefault = false,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            alisGenel = new PriceList
            {
                Code = "ALIS-GENEL",
                Name = "Genel Alış Fiyat Listesi",
                Description = "Hammadde ve ticari ürün alış fiyatları",
                ListType = PriceListType.Purchase,
                CustomerTypeFilter = null,
                CurrencyId = currency.Id,
                EffectiveDate = new DateTime(2025, 1, 1),
                Priority = 100,
                IsDefault = true,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };

            // Saving here, before any items are built, gives the four lists database-generated
            // Ids. Every PriceListItem and customer assignment below reads those Ids.
            _context.PriceLists.AddRange(satisToptan, satisBayi, satisPerakende, alisGenel);
            await _context.SaveChangesAsync();
        }

        // Ürünleri yükle (Legacy kod ile eşleştirme için)
        var products = await _context.Products
            .Where(p => p.IsActive && !p.IsDeleted)
            .ToListAsync();

        // Legacy kod bazlı eşleştirme (VALRETOR2013 STK_STNO ile)
        var productByLegacy = products.Where(p => !string.IsNullOrEmpty(p.LegacyCode))
            .ToDictionary(p => p.LegacyCode.Trim(), p => p, StringComparer.OrdinalIgnoreCase);

        // Ürün kodu bazlı eşleştirme (ProductCode ile — VALRETOR2013 ile aynı kodlar kullanılıyorsa)
        var productByCode = products.ToDictionary(p => p.ProductCode.Trim(), p => p, StringComparer.OrdinalIgnoreCase);

        // Collects the items from every path below, so they are inserted with one AddRange and one
        // SaveChangesAsync near the end.
        var priceListItems = new List<PriceListItem>();
        // Duplicate koruması: (PriceListId, ProductId) çifti daha önce eklendiyse atla
        var addedKeys = new HashSet<(int PriceListId, int ProductId)>();

        // Counts source rows whose code matched a product, even when all their items were skipped
        // as duplicates. A code that appears twice in the source counts twice.
        var valretor2013Matched = 0;

        // Any exception in this block, not only a failed connection, moves to the fallback. Items
        // already gathered stay in the list, and addedKeys stops the fallback from adding those
        // pairs again.
        try
        {
            await using var conn = new SqlConnection("Server=localhost;Database=VALRETOR2013;Integrated Security=True;TrustServerCertificate=True");
            await conn.OpenAsync();

            // VALRETOR2013 stok fiyatları: FIY1 → Toptan, FIY2 → Bayi, FIY3 → Perakende
            await using var cmd = new SqlCommand(
                "SELECT LTRIM(RTRIM(STK_STNO)) as Code, ISNULL(STK_LFIY, 0) as ListeFiyat, ISNULL(STK_FIY1, 0) as Fiy1, ISNULL(STK_FIY2, 0) as Fiy2, ISNULL(STK_FIY3, 0) as Fiy3 FROM DB_STOKLAR WITH (NOLOCK) WHERE STK_STNO IS NOT NULL AND (STK_FIY1 > 0 OR STK_FIY2 > 0 OR STK_FIY3 > 0 OR STK_LFIY > 0)",
                conn);
            // The query returns only rows with at least one positive price, and ISNULL turns NULL
            // prices into 0, so the Convert calls below never receive DBNull.
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL code arrives as DBNull, which the as cast turns into null and then into
                // an empty string. Such rows are skipped.
                var code = (reader["Code"] as string ?? "").Trim();
                if (string.IsNullOrEmpty(code)) continue;

                // LegacyCode is tried first and ProductCode second, both ignoring case. Products
                // with an empty LegacyCode can still be matched through their ProductCode.
                if (!productByLegacy.TryGetValue(code, out var product))
                    productByCode.TryGetValue(code, out product);
                if (product == null) continue;

                var fiy1 = Convert.ToDecimal(reader["Fiy1"]);
                var fiy2 = Convert.ToDecimal(reader["Fiy2"]);
                var fiy3 = Convert.ToDecimal(reader["Fiy3"]);

                // Each of the three prices is handled on its own. A zero price adds no item for
                // that list, and addedKeys.Add returns false for a pair already taken, so a
                // repeated source code keeps its first price.
                if (fiy1 > 0 && addedKeys.Add((satisToptan.Id, product.Id)))
                    priceListItems.Add(new PriceListItem
                    {
                        PriceListId = satisToptan.Id, ProductId = product.Id,
                        UnitPrice = fiy1, TaxId = product.TaxId,
                        EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
                    });
                if (fiy2 > 0 && addedKeys.Add((satisBayi.Id, product.Id)))
                    priceListItems.Add(new PriceListItem
                    {
                        PriceListId = satisBayi.Id, ProductId = product.Id,
                        UnitPrice = fiy2, TaxId = product.TaxId,
                        EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
                    });
                if (fiy3 > 0 && addedKeys.Add((satisPerakende.Id, product.Id)))
                    priceListItems.Add(new PriceListItem
                    {
                        PriceListId = satisPerakende.Id, ProductId = product.Id,
                        UnitPrice = fiy3, TaxId = product.TaxId,
                        EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
                    });
                valretor2013Matched++;
            }
            // Closing the first reader frees the open connection so cmd2 can run on it later.
            await reader.CloseAsync();

            // Alış fiyat listesi (Hammadde kategorileri 150/151/157)
            var hammaddeKategoriler = await _context.Set<ProductCategory>()
                .Where(c => c.CategoryCode == "150" || c.CategoryCode == "151" || c.CategoryCode == "157")
                .Select(c => c.Id).ToListAsync();
            // A product enters ALIS-GENEL here only when its category code is 150, 151 or 157.
            // This step runs only on the path where the connection succeeded.
            var kategoriAlisProducts = products.Where(p =>
                p.CategoryId > 0 && hammaddeKategoriler.Contains(p.CategoryId)).ToList();
            foreach (var p in kategoriAlisProducts)
            {
                // When StandardCost is not positive (null counts as not positive), half of
                // ListPrice is used. For example, a null cost and a ListPrice of 80 give 40. With
                // both missing the price becomes 0.
                if (!addedKeys.Add((alisGenel.Id, p.Id))) continue;
                priceListItems.Add(new PriceListItem
                {
                    PriceListId = alisGenel.Id, ProductId = p.Id,
                    UnitPrice = p.StandardCost > 0 ? p.StandardCost.Value : p.ListPrice.GetValueOrDefault() * 0.5m,
                    TaxId = p.TaxId,
                    EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
                });
            }
            // The printed total includes every category purchase item, so it can be larger than
            // the sales items gathered from the source rows.
            Console.WriteLine($"[SEEDER] VALRETOR2013: {valretor2013Matched} products matched, {priceListItems.Count} price items (incl. {kategoriAlisProducts.Count} alış kalemleri)");

            // Müşteri fiyat listesi ataması (VALRETOR2013 CS_FIY1/2/3 bayrakları)
            await using var cmd2 = new SqlCommand(
                "SELECT LTRIM(RTRIM(CS_NUM)) as Code, ISNULL(CS_FIY1, 0) as CsFiy1, ISNULL(CS_FIY2, 0) as CsFiy2, ISNULL(CS_FIY3, 0) as CsFiy3 FROM DB_CARI_SICIL WITH (NOLOCK) WHERE CS_NUM LIKE '120-___-%'",
                conn);
            // The LIKE pattern takes codes made of 120-, three single characters, a dash and
            // anything after. If a code repeats, the last row read wins. Each tuple holds the
            // FIY1, FIY2 and FIY3 flags in that order.
            var customerAssignments = new Dictionary<string, (int t, int b, int p)>();
            await using var reader2 = await cmd2.ExecuteReaderAsync();
            while (await reader2.ReadAsync())
            {
                var custCode = (reader2["Code"] as string ?? "").Trim();
                if (!string.IsNullOrEmpty(custCode))
                    customerAssignments[custCode] = (
                        Convert.ToInt32(reader2["CsFiy1"]),
                        Convert.ToInt32(reader2["CsFiy2"]),
                        Convert.ToInt32(reader2["CsFiy3"]));
            }

            var customers = await _context.BusinessPartners
                .Where(bp => bp.PartnerCode.StartsWith("120-") && !bp.IsDeleted)
                .ToListAsync();
            int assigned = 0;
            foreach (var cust in customers)
            {
                // Each PartnerCode is looked up exactly as stored, with the dictionary's default
                // case-sensitive comparison and no trimming, against the trimmed source codes.
                if (customerAssignments.TryGetValue(cust.PartnerCode, out var pl))
                {
                    // The bayi flag wins over the toptan flag. Flags (1,1,0) give SATIS-BAYI,
                    // (0,1,0) gives SATIS-TOPTAN, and (0,0,0) or (0,0,1) give SATIS-PERAKENDE.
                    // Each matched customer's CustomerType is overwritten.
                    if (pl.b == 1) { cust.PriceListId = satisBayi.Id; cust.CustomerType = "Distribütör"; }
                    else if (pl.t == 1) { cust.PriceListId = satisToptan.Id; cust.CustomerType = "TOPTAN"; }
                    else { cust.PriceListId = satisPerakende.Id; cust.CustomerType = "PERAKENDE"; }
                    assigned++;
                }
                else
                {
                    // Unmatched customers starting with 120- always get the retail list. Their
                    // type changes only when it is empty or TOPTANCI.
                    cust.PriceListId = satisPerakende.Id;
                    if (string.IsNullOrEmpty(cust.CustomerType) || cust.CustomerType == "TOPTANCI")
                        cust.CustomerType = "PERAKENDE";
                }
            }
            // Customer edits are only tracked here. They reach the database with the next
            // SaveChangesAsync this context runs.
            Console.WriteLine($"[SEEDER] {assigned} customers assigned to price lists from VALRETOR2013 flags");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SEEDER] WARNING: Could not connect to VALRETOR2013: " + ex.Message);
            Console.WriteLine("[SEEDER] Using calculated fallback prices...");

            // Liste fiyatından hesaplanan fiyatlar: Toptan %75, Bayi %65, Perakende %90
            foreach (var prod in products.Where(p => p.ListPrice > 0))
            {
                // The filter keeps only products with ListPrice above 0, which proves it has a
                // value. The rates give, for a list price of 200, toptan 150.00, bayi 130.00 and
                // perakende 180.00.
                var listPrice = prod.ListPrice!.Value;
                if (addedKeys.Add((satisToptan.Id, prod.Id)))
                    priceListItems.Add(new PriceListItem
                    {
                        PriceListId = satisToptan.Id, ProductId = prod.Id,
                        UnitPrice = Math.Round(listPrice * 0.75m, 2), TaxId = prod.TaxId,
                        EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
                    });
                if (addedKeys.Add((satisBayi.Id, prod.Id)))
                    priceListItems.Add(new PriceListItem
                    {
                        PriceListId = satisBayi.Id, ProductId = prod.Id,
                        UnitPrice = Math.Round(listPrice * 0.65m, 2), TaxId = prod.TaxId,
                        EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
                    });
                if (addedKeys.Add((satisPerakende.Id, prod.Id)))
                    priceListItems.Add(new PriceListItem
                    {
                        PriceListId = satisPerakende.Id, ProductId = prod.Id,
                        UnitPrice = Math.Round(listPrice * 0.90m, 2), TaxId = prod.TaxId,
                        EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
                    });
            }

            // Örnek müşteri atamaları
            var toptanMusteri1 = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0003");
            var toptanMusteri2 = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0863");
            var perakendeMusteri = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-1262");
            var toptanMusteri3 = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0102");
            // The four partner codes are looked up one by one, and any code that is not found is
            // silently skipped.
            if (toptanMusteri1 != null) { toptanMusteri1.PriceListId = satisToptan.Id; toptanMusteri1.CustomerType = "TOPTAN"; }
            if (toptanMusteri2 != null) { toptanMusteri2.PriceListId = satisToptan.Id; toptanMusteri2.CustomerType = "TOPTAN"; }
            if (perakendeMusteri != null) { perakendeMusteri.PriceListId = satisPerakende.Id; perakendeMusteri.CustomerType = "PERAKENDE"; }
            if (toptanMusteri3 != null) { toptanMusteri3.PriceListId = satisToptan.Id; toptanMusteri3.CustomerType = "TOPTAN"; }
        }

        // Alış fiyat listesi (Hammadde + Ticari) — standart maliyet
        var alisProducts = products.Where(p =>
            (p.ProductType == "Hammadde" || p.ProductType == "Ticari") && p.StandardCost > 0).ToList();
        // Hammadde and Ticari products with a positive StandardCost are added on both paths. A
        // pair already added by the category loop keeps the earlier price and is skipped here.
        foreach (var p in alisProducts)
        {
            if (!addedKeys.Add((alisGenel.Id, p.Id))) continue;
            priceListItems.Add(new PriceListItem
            {
                PriceListId = alisGenel.Id, ProductId = p.Id,
                UnitPrice = p.StandardCost!.Value, TaxId = p.TaxId,
                EffectiveDate = new DateTime(2025, 1, 1), IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // The single save for all gathered items. It also commits the tracked customer changes
        // made above.
        if (priceListItems.Count > 0)
        {
            _context.PriceListItems.AddRange(priceListItems);
            await _context.SaveChangesAsync();
        }
        // The purchase count is the number of candidates, including any skipped as already
        // present.
        Console.WriteLine($"[SEEDER] 4 price lists with {priceListItems.Count} items seeded (including {alisProducts.Count} purchase items)");

        // TEMEL fiyat listesi boşsa satış ürünleriyle doldur
        try
        {
            // This block has its own catch, so an error with TEMEL is only logged and does not
            // undo the lists saved above.
            var temelListe = await _context.PriceLists
                .FirstOrDefaultAsync(pl => pl.Code == "TEMEL" && pl.IsActive);
            if (temelListe != null)
            {
                var temelItemCount = await _context.PriceListItems
                    .CountAsync(i => i.PriceListId == temelListe.Id && i.IsActive);
                // Filling happens only for an existing, active TEMEL list with no active items, so
                // running the seeder again adds nothing. These items skip addedKeys and rely on
                // this count instead.
                if (temelItemCount == 0)
                {
                    var allowedCatIds = await _context.Set<ProductCategory>()
                        .Where(c => c.CategoryCode == "152" || c.CategoryCode == "153")
                        .Select(c => c.Id)
                        .ToListAsync();
                    // Only categories 152 and 153 take part. CategoryId greater than 0 excludes
                    // unassigned products before the Contains check.
                    var satisUrunleri = products.Where(p =>
                        p.CategoryId > 0 && allowedCatIds.Contains(p.CategoryId)).ToList();
                    var temelItems = new List<PriceListItem>();
                    foreach (var p in satisUrunleri)
                    {
                        // ListPrice is used when positive; otherwise StandardCost is marked up by
                        // 30%. For example, a null list price and a cost of 50 give 65.0, and a
                        // missing cost gives 0.
                        temelItems.Add(new PriceListItem
                        {
                            PriceListId = temelListe.Id,
                            ProductId = p.Id,
                            UnitPrice = p.ListPrice > 0 ? p.ListPrice.Value : p.StandardCost.GetValueOrDefault() * 1.3m,
                            TaxId = p.TaxId,
                            EffectiveDate = new DateTime(2025, 1, 1),
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                    }
                    // If no product falls in the two categories, nothing is saved and no message
                    // is printed.
                    if (temelItems.Count > 0)
                    {
                        _context.PriceListItems.AddRange(temelItems);
                        await _context.SaveChangesAsync();
                        Console.WriteLine($"[SEEDER] TEMEL liste: {temelItems.Count} satış ürünü eklendi (Mamül + Ticari)");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is printed; the exception does not propagate to the caller.
            Console.WriteLine("[SEEDER] TEMEL liste seed hatası: " + ex.Message);
        }
    }
}
