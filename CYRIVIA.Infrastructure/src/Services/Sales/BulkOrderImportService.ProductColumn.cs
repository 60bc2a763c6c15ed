/*
 * Resolves one imported product column to a product the user picked. It saves the customer's
 * external code and name as a match, loads a few product fields without tracking, copies them onto
 * the column, and fills in pack and pallet counts the sheet left empty. It then prices the column
 * through ResolvePriceAndDiscountAsync and returns the same column instance, changed in place.
 */
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class BulkOrderImportService : IBulkOrderImportService
{
    public async Task<BulkImportProductColumn> ResolveProductColumnAsync(
        int customerId, BulkImportProductColumn column, int productId, decimal totalQuantity,
        CancellationToken ct = default)
    {
        // The match is saved before the product lookup, so it stays stored even when the lookup
        // below throws for an unknown id.
        await _importService.SaveProductMatchAsync(customerId, column.ExternalCode,
            column.ExternalName, productId, null);

        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Reads only the fields the column needs; no row means an exception naming the id.
        var p = await db.Set<Product>()
            .Where(x => x.Id == productId)
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.BaseUnitId, p.PackQuantity, p.CasesPerPallet })
            .AsNoTracking().FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"Ürün bulunamadı (Id={productId}).");

        column.ProductId   = p.Id;
        column.ProductCode = p.ProductCode;
        column.ProductName = p.ProductName;
        column.UnitId      = p.BaseUnitId;
        column.MatchReason = "Elle eşlendi";
        column.LearnOnCommit = false;

        // Koli içi — Excel'de yoksa ürün kartından getir.
        if (column.UnitsPerCase <= 0)
            column.UnitsPerCase = p.PackQuantity ?? 1;
        else if (p.PackQuantity is { } pk && pk > 0 && column.UnitsPerCase != pk)
            column.PackMismatchWarning =
                $"Excel koli içi {column.UnitsPerCase:0.##} ≠ ürün kartı {pk} — Excel değeri esas alındı.";

        // Palet — Excel'de boşsa ürün kartından al
        column.CasesPerPallet ??= p.CasesPerPallet;

        var conversionWarnings = new List<string>();
        await ResolvePriceAndDiscountAsync(customerId, column, totalQuantity, conversionWarnings, ct);
        return column;
    }
}
