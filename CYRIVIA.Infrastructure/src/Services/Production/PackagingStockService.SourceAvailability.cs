/*
 * Reads a packaging order and its source product's usable lots in one warehouse, changing nothing,
 * and reports the needed source quantity against what is on hand. The order is loaded untracked
 * with its source product and unit. Lots are filtered, sorted, summed and projected into a DTO.
 * Errors come back as failure results rather than thrown exceptions.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

public partial class PackagingStockService : IPackagingStockService
{
    /// <summary>Ambalajlama oncesi kaynak stok durumunu salt okunur olarak kontrol eder.</summary>
    public async Task<Result<SourceMaterialAvailabilityDto>> GetSourceMaterialAvailabilityAsync(
        int packagingOrderId, int warehouseId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Each call creates its own context from the factory and disposes it on return, so no
            // tracked state is shared with other calls.
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // SourceProduct and SourceUnit are loaded in the same query because their codes and
            // name are copied into the DTO below.
            var order = await ctx.PackagingOrders.AsNoTracking()
                .Include(o => o.SourceProduct)
                .Include(o => o.SourceUnit)
                .FirstOrDefaultAsync(o => o.Id == packagingOrderId, cancellationToken);
            // An unknown order id yields a failure naming the id, and no lot query runs.
            if (order == null)
                return Result<SourceMaterialAvailabilityDto>.Failure($"Paketleme emri bulunamadi. ID: {packagingOrderId}");

            // FEFO sirasina gore kullanilabilir miktari olan Aktif lotlar.
            var lots = await ctx.InventoryLots.AsNoTracking()
                .Where(l => l.ProductId == order.SourceProductId &&
                            l.WarehouseId == warehouseId &&
                            l.AvailableQuantity > 0 &&
                            l.QualityStatus == Domain.Enums.QualityStatus.Aktif)
                .OrderBy(l => l.ExpiryDate)
                .ThenBy(l => l.ManufacturingDate)
                .ToListAsync(cancellationToken);

            // AvailableQuantity sums only the filtered lots: lots holding 40 and 25 give 65
            // against, say, 100 required, and no lots give 0. The unit falls back to "KG" when the
            // order has no source unit, and the lot list keeps the expiry-first order.
            var dto = new SourceMaterialAvailabilityDto
            {
                SourceProductId = order.SourceProductId,
                SourceProductCode = order.SourceProduct.ProductCode,
                SourceProductName = order.SourceProduct.ProductName,
                RequiredQuantity = order.PlannedSourceQuantity,
                AvailableQuantity = lots.Sum(l => l.AvailableQuantity),
                UnitCode = order.SourceUnit?.UnitCode ?? "KG",
                AvailableLots = lots.Select(l => new LotAvailabilityDto
                {
                    LotId = l.Id,
                    LotNumber = l.LotNumber,
                    AvailableQuantity = l.AvailableQuantity,
                    ExpiryDate = l.ExpiryDate,
                    ManufacturingDate = l.ManufacturingDate,
                    QualityStatus = l.QualityStatus.ToString()
                }).ToList()
            };
            return Result<SourceMaterialAvailabilityDto>.Success(dto);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failure whose message carries the
            // exception text.
            return Result<SourceMaterialAvailabilityDto>.Failure($"Stok durumu kontrol edilemedi: {ex.Message}");
        }
    }
}
