using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Packaging stock service for packaging-level Lot selection.
/// Determines which InventoryLots are available for a given packaging product and warehouse.
/// Packaging Uretimi icin Lot Secici + Depo Stok Yeterlilik
/// </summary>
public partial class PackagingStockService : IPackagingStockService
{
    /// <summary>
    /// Get available lots for a packaging product in a warehouse.
    /// Only lots with AvailableQuantity > 0 and Approved quality are returned.
    /// Results are ordered by ExpiryDate then ManufacturingDate for FIFO.
    /// </summary>
    public async Task<Result<IEnumerable<InventoryLotDto>>> GetAvailableLotsAsync(int productId, int warehouseId, decimal requiredQuantity, CancellationToken cancellationToken = default)
    {
        try
        {
            // A fresh context per call from the factory, disposed at the end of the method, keeps
            // calls from sharing tracked state.
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Lots sort by ExpiryDate, then ManufacturingDate, then Id, so equal dates still give
            // a repeatable pick order; every matching row is loaded before the loop stops early.
            var lots = await context.InventoryLots
                .AsNoTracking()
                .Include(l => l.Product)
                .Include(l => l.Unit)
                .Include(l => l.Warehouse)
                .Include(l => l.Location)
                .Where(l => l.ProductId == productId
                    && l.WarehouseId == warehouseId
                    && l.AvailableQuantity > 0
                    && (int)l.QualityStatus == (int)QualityStatus.Approved)
                .OrderBy(l => l.ExpiryDate)
                .ThenBy(l => l.ManufacturingDate)
                .ThenBy(l => l.Id)
                .ToListAsync(cancellationToken);

            // Select enough lots to cover the required quantity (FIFO)
            var selectedLots = new List<InventoryLotDto>();
            // Worked example: with 10 required and lots of 4, 5 and 3 available, all three lots
            // are picked and remainingRequired ends at -2, so the last lot can cover more than is
            // needed.
            var remainingRequired = requiredQuantity;

            foreach (var lot in lots)
            {
                // The check runs before each add, so a zero or negative requiredQuantity returns
                // an empty list, and a shortfall simply returns every matching lot with no error.
                if (remainingRequired <= 0)
                    break;

                selectedLots.Add(new InventoryLotDto
                {
                    Id = lot.Id,
                    LotNumber = lot.LotNumber,
                    ProductCode = lot.Product?.ProductCode ?? "",
                    ProductName = lot.Product?.ProductName ?? "",
                    WarehouseName = lot.Warehouse?.WarehouseName ?? "",
                    LocationCode = lot.Location?.LocationCode ?? "",
                    Quantity = lot.Quantity,
                    AvailableQuantity = lot.AvailableQuantity,
                    UnitCode = lot.Unit?.UnitCode ?? "",
                    ManufacturingDate = lot.ManufacturingDate,
                    ExpiryDate = lot.ExpiryDate,
                    QualityStatus = lot.QualityStatus.ToString()
                });

                remainingRequired -= lot.AvailableQuantity;
            }

            return Result<IEnumerable<InventoryLotDto>>.Success(selectedLots);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failed Result carrying only the
            // exception message.
            return Result<IEnumerable<InventoryLotDto>>.Failure($"Lot seçimi yapilamadi: {ex.Message}");
        }
    }
}
