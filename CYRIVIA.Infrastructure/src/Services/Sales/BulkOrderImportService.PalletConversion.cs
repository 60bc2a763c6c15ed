/*
 * Records how many cases fit on one pallet for a product. It stores the count on the product row
 * and mirrors it as a PLT-to-KOL unit conversion. Each call uses its own context from the factory,
 * so the product change and the conversion change are saved together by the one SaveChangesAsync
 * at the end. If either unit is missing or soft-deleted, only the product row is updated.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class BulkOrderImportService : IBulkOrderImportService
{
    public async Task SavePalletConversionAsync(int productId, int casesPerPallet, CancellationToken ct = default)
    {
        // Zero and negative counts are rejected before any database work, so a stored conversion
        // factor is always at least 1.
        if (casesPerPallet <= 0) throw new ArgumentOutOfRangeException(nameof(casesPerPallet));

        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // An unknown id throws, so no conversion is written for a product that does not exist.
        var product = await context.Set<Product>().FirstOrDefaultAsync(p => p.Id == productId, ct)
                      ?? throw new InvalidOperationException($"Ürün bulunamadı (Id={productId}).");
        product.CasesPerPallet = casesPerPallet;
        product.ModifiedDate = DateTime.UtcNow;

        // "1 Palet = casesPerPallet Koli" birim dönüşümünü de override et — varsa güncelle, yoksa yarat
        var units = await context.Set<Unit>().Where(u => (u.UnitCode == "PLT" || u.UnitCode == "KOL") && !u.IsDeleted)
            .Select(u => new { u.Id, u.UnitCode }).AsNoTracking().ToListAsync(ct);
        // If several non-deleted units share a code, the first one returned is used.
        var pltId = units.FirstOrDefault(u => u.UnitCode == "PLT")?.Id;
        var kolId = units.FirstOrDefault(u => u.UnitCode == "KOL")?.Id;

        if (pltId.HasValue && kolId.HasValue)
        {
            // This lookup does not filter on IsDeleted, so an earlier soft-deleted conversion is
            // revived below rather than duplicated.
            var existing = await context.Set<ProductUnitConversion>()
                .FirstOrDefaultAsync(c => c.ProductId == productId
                                          && c.FromUnitId == pltId.Value
                                          && c.ToUnitId == kolId.Value, ct);
            if (existing != null)
            {
                existing.ConversionFactor = casesPerPallet;
                existing.IsDeleted = false;
                existing.IsActive = true;
                existing.ModifiedDate = DateTime.UtcNow;
            }
            else
            {
                // For example, casesPerPallet 40 stores factor 40, so one PLT converts to 40 KOL.
                context.Set<ProductUnitConversion>().Add(new ProductUnitConversion
                {
                    ProductId = productId,
                    FromUnitId = pltId.Value,
                    ToUnitId = kolId.Value,
                    ConversionFactor = casesPerPallet,
                    Description = "1 Palet kaç Koli (toplu sipariş importundan öğrenildi)",
                    IsActive = true
                });
            }
        }

        await context.SaveChangesAsync(ct);
    }
}
