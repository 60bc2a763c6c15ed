/*
 * Copies product prices into four sales price lists. It loads non-deleted products that have a
 * positive list price or standard cost, reads extra price columns from the external SQL Server
 * stock table, makes sure each of the four PriceList rows exists, and then adds a PriceListItem
 * for every product and list pair not already stored. The list and wholesale lists take the
 * product's own ListPrice and StandardCost, while the retail and dealer lists take STK_FIY2 and
 * STK_FIY3, matched by product code. Any exception is caught and reported in the result rather
 * than thrown.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    // Fiyat Listeleri aktarımı
    public async Task<MigrationResult> MigrateProductPriceListsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Fiyat Listeleri", StartTime = DateTime.Now };
        try
        {
            await using var ctx2 = await _contextFactory.CreateDbContextAsync(ct);

            // Fiyatı olan stokları yükle
            var existingProducts = await ctx2.Set<Product>().Where(p => !p.IsDeleted && (p.ListPrice > 0 || p.StandardCost > 0))
                .Select(p => new { p.Id, p.ProductCode, p.ListPrice, p.StandardCost }).AsNoTracking().ToListAsync(ct);

            // With no priced products, it returns success without touching the external database
            // or creating any price list.
            if (existingProducts.Count == 0)
            {
                result.IsSuccess = true;
                result.EndTime = DateTime.Now;
                return result;
            }

            // Keys ignore case so that product codes match whatever their case. A repeated trimmed
            // code keeps the last row read.
            var stkFiyatlar = new Dictionary<string, (decimal Fiy2, decimal Fiy3, decimal Fiy4)>(StringComparer.OrdinalIgnoreCase);
            await using (var kc = new SqlConnection(settings.GetConnectionString()))
            {
                await kc.OpenAsync(ct);
                await using var kr = new SqlCommand(@"SELECT RTRIM(STK_STNO), ISNULL(STK_FIY2,0), ISNULL(STK_FIY3,0), ISNULL(STK_FIY4,0)
                    FROM DB_STOKLAR WHERE STK_FIY2 > 0 OR STK_FIY3 > 0 OR STK_FIY4 > 0", kc);
                await using var kReader = await kr.ExecuteReaderAsync(ct);
                while (await kReader.ReadAsync(ct))
                {
                    // RTRIM in the query strips only trailing spaces, so Trim here also removes
                    // leading ones before the code is used as a key.
                    var stno = kReader.GetString(0).Trim();
                    stkFiyatlar[stno] = (kReader.GetDecimal(1), kReader.GetDecimal(2), kReader.GetDecimal(3));
                }
            }

            // With no ordering, any row that is either TRY or the default may be returned. If
            // neither exists, Id 1 is used.
            var currency = await ctx2.Set<Currency>().FirstOrDefaultAsync(c => c.CurrencyCode == "TRY" || c.IsDefault, ct);
            var currencyId = currency?.Id ?? 1;

            var priceLists = new Dictionary<string, PriceList>(StringComparer.OrdinalIgnoreCase);
            var pricelists = new[]
            {
                ("LISTE", "Liste Fiyatı", "VALRETOR STK_LFIY — Satış liste fiyatı", PriceListType.Satis, true, 10),
                ("TOPTAN", "Toptan Fiyat", "VALRETOR STK_FIY1 — Toptan/maliyet fiyatı", PriceListType.Satis, false, 20),
                ("PERAKENDE", "Perakende Fiyat", "VALRETOR STK_FIY2 — Perakende satış fiyatı", PriceListType.Satis, false, 30),
                ("BAYI", "Bayi Fiyat", "VALRETOR STK_FIY3 — Bayi/distribütör fiyatı", PriceListType.Satis, false, 40)
            };

            foreach (var def in pricelists)
            {
                // A list is looked up by code so that reruns reuse it. A new list is saved at once
                // so that its Id is set before items reference it.
                var pl = await ctx2.Set<PriceList>().FirstOrDefaultAsync(pl => pl.Code == def.Item1, ct);
                if (pl is null)
                {
                    pl = new PriceList { Code = def.Item1, Name = def.Item2, Description = def.Item3, ListType = def.Item4, CurrencyId = currencyId, EffectiveDate = new DateTime(2024, 1, 1), IsDefault = def.Item5, Priority = def.Item6, IsActive = true, CreatedDate = DateTime.UtcNow };
                    ctx2.Set<PriceList>().Add(pl); await ctx2.SaveChangesAsync(ct);
                }
                priceLists[def.Item1] = pl;
            }

            // Mevcut fiyat kalemlerini tek sorguda yükle (HashSet)
            var existingItems = await ctx2.Set<PriceListItem>()
                .Where(i => priceLists.Values.Select(pl => pl.Id).Contains(i.PriceListId))
                .Select(i => new { i.PriceListId, i.ProductId }).ToListAsync(ct);
            // Anonymous objects with the same property names, types and order share one type and
            // compare by value. This lets the lookups below match by list Id and product Id, so
            // pairs that already exist are skipped.
            var existingSet = existingItems.ToHashSet();

            var added = 0;
            foreach (var prod in existingProducts)
            {
                if (prod.ListPrice is > 0 && !existingSet.Contains(new { PriceListId = priceLists["LISTE"].Id, ProductId = prod.Id }))
                {
                    ctx2.Set<PriceListItem>().Add(new PriceListItem { PriceListId = priceLists["LISTE"].Id, ProductId = prod.Id, UnitPrice = prod.ListPrice!.Value, IsActive = true, CreatedDate = DateTime.UtcNow });
                    added++;
                }
                if (prod.StandardCost is > 0 && !existingSet.Contains(new { PriceListId = priceLists["TOPTAN"].Id, ProductId = prod.Id }))
                {
                    ctx2.Set<PriceListItem>().Add(new PriceListItem { PriceListId = priceLists["TOPTAN"].Id, ProductId = prod.Id, UnitPrice = prod.StandardCost!.Value, IsActive = true, CreatedDate = DateTime.UtcNow });
                    added++;
                }
                // Products with no row in the external map get only the list and wholesale items.
                if (stkFiyatlar.TryGetValue(prod.ProductCode, out var fiyatlar))
                {
                    if (fiyatlar.Fiy2 > 0 && !existingSet.Contains(new { PriceListId = priceLists["PERAKENDE"].Id, ProductId = prod.Id }))
                    { ctx2.Set<PriceListItem>().Add(new PriceListItem { PriceListId = priceLists["PERAKENDE"].Id, ProductId = prod.Id, UnitPrice = fiyatlar.Fiy2, IsActive = true, CreatedDate = DateTime.UtcNow }); added++; }
                    if (fiyatlar.Fiy3 > 0 && !existingSet.Contains(new { PriceListId = priceLists["BAYI"].Id, ProductId = prod.Id }))
                    { ctx2.Set<PriceListItem>().Add(new PriceListItem { PriceListId = priceLists["BAYI"].Id, ProductId = prod.Id, UnitPrice = fiyatlar.Fiy3, IsActive = true, CreatedDate = DateTime.UtcNow }); added++; }
                }
                // Pending items are saved whenever the running count lands on a multiple of 200
                // after a product. Because one product can add up to four items, the count can
                // step past a multiple without a save.
                if (added % 200 == 0 && added > 0) await ctx2.SaveChangesAsync(ct);
            }
            // Saves whatever is left after the last batch.
            await ctx2.SaveChangesAsync(ct);

            result.SuccessCount = added;
            // Counts four possible items per product, so 50 products give 200 even when fewer are
            // eligible.
            result.TotalRecords = existingProducts.Count * 4;
            result.Warnings.Add($"4 fiyat listesi oluşturuldu: {string.Join(", ", priceLists.Keys)}. Toplam {added} fiyat kalemi eklendi.");
            result.IsSuccess = true;
        }
        catch (Exception ex) { result.IsSuccess = false; result.Errors.Add($"Fiyat listesi göçü hatası: {ex.Message}"); }
        // EndTime is set on both the success and the failure path.
        result.EndTime = DateTime.Now;
        return result;
    }

}
